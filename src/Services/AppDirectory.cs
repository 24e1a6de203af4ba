/*
 * Names the app's storage areas for documents, annotations and cached videos.
 */
namespace Eureka.Services;

public enum AppDirectory
{
    LocalDocuments,
    Annotations,
    VideoCache
}
