using System.Net;
using Eureka.ViewModels;

namespace Eureka.Tests;

public class WebServerTests
{
    [Fact]
    public async Task ServesRegisteredPdfUnderDocsAndRefusesPathsOutsideTheFolder()
    {
        var root = Directory.CreateTempSubdirectory("eureka-web-");
        var docs = Directory.CreateDirectory(Path.Combine(root.FullName, "docs"));
        var pdf = Path.Combine(docs.FullName, "doc.pdf");
        await File.WriteAllTextAsync(pdf, "%PDF-1.4 test");
        await File.WriteAllTextAsync(Path.Combine(root.FullName, "secret.pdf"), "%PDF-1.4 secret");

        var server = new Eureka.Services.WebServer(new PdfViewerViewModel());
        server.RegisterFolder(docs.FullName);
        server.Start();
        try
        {
            using var http = new HttpClient();
            var url = server.GetUrlForLocalDocument(pdf);
            var response = await http.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal("%PDF-1.4 test", await response.Content.ReadAsStringAsync());

            var outside = await http.GetAsync(url.Replace("docs/doc.pdf", "docs/..%2Fsecret.pdf"));
            Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);
        }
        finally
        {
            await server.StopAsync();
        }
    }
}
