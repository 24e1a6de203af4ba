/*
 * Marks an annotation change as an addition, removal or edit.
 */
using Eureka.Models;

namespace Eureka.ViewModels
{
    public enum ChangeType
    {
        Added,
        Removed,
        Edited
    }
}
