/*
 * Runs the whole service end to end: it finds the project folder holding start.sh, writes two
 * generated templates under web/templates, starts the script with bash on free ports and requests
 * reports over HTTP. It checks a docx download, the same report as PDF and the error page of a
 * template whose expression fails. Then it stops the server and deletes the templates in finally,
 * whatever the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static DynamicWordReports.Tests.Templates;

namespace DynamicWordReports.Tests
{
    public class HandlerTests
    {
        static int FreePort()
        {
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task ReportsAreServedOverHttpByTheStartCommand()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the build output to the folder with start.sh; at the file-system root
            // Parent is null and the next lookup throws.
            while (!File.Exists(Path.Combine(root.FullName, "start.sh")))
                root = root.Parent;
            // A fresh name per run keeps these templates apart from others in the folder.
            string name = "test-" + Guid.NewGuid().ToString("N"), templates = Path.Combine(root.FullName, "web", "templates");
            // reportsettings names the download Hello Ann.docx for who=Ann, and only Hello Ann is
            // expected to remain as body text.
            File.WriteAllBytes(Path.Combine(templates, name + ".docx"), Docx("<#par inputname=\"who\"><#reportsettings name=\"Hello {{who}}\">Hello <#exp value==\"[who]\">"));
            // [missing] is not a declared input, so this template is expected to fail.
            File.WriteAllBytes(Path.Combine(templates, name + "-bad.docx"), Docx("<#exp value==\"[missing]\">"));
            int port = FreePort();
            var start = new ProcessStartInfo("bash", Path.Combine(root.FullName, "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            // PORT carries the HTTP port the test calls, and FASTCGI_PORT a second free port.
            start.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            using (var server = Process.Start(start))
            using (var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(120) })
                try
                {
                    string url = "http://127.0.0.1:" + port + "/DynamicWordReports.ashx?report=/" + name;
                    HttpResponseMessage response = null;
                    // Polls up to 300 times, 500 ms apart, about 150 seconds in all. It keeps
                    // trying while there is no response yet or the gateway answers 502 because
                    // what stands behind it is not up, and a connection error just means another
                    // try.
                    for (int i = 0; i < 300 && (response == null || response.StatusCode == HttpStatusCode.BadGateway); i++)
                    {
                        if (i > 0)
                            await Task.Delay(500);
                        try { response = await client.GetAsync(url + ".docx&who=Ann"); }
                        catch (HttpRequestException) { }
                    }
                    // If every try failed to connect, response is still null here and this line
                    // throws.
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                    Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", response.Content.Headers.ContentType.MediaType);
                    Assert.Equal("Hello Ann.docx", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
                    using (var document = Open(await response.Content.ReadAsByteArrayAsync()))
                        Assert.Equal("Hello Ann", document.MainDocumentPart.Document.Body.InnerText);

                    // reportformat=pdf is expected to return a PDF, which starts with %PDF.
                    var pdf = await client.GetAsync(url + ".docx&who=Ann&reportformat=pdf");
                    Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
                    Assert.StartsWith("%PDF", await pdf.Content.ReadAsStringAsync());

                    var error = await client.GetAsync(url + "-bad.docx");
                    Assert.Equal(HttpStatusCode.InternalServerError, error.StatusCode);
                    // The failing tag is expected in the error page, HTML-escaped.
                    Assert.Contains("Tag: &lt;#exp value==&quot;[missing]&quot;&gt;", await error.Content.ReadAsStringAsync());
                }
                finally
                {
                    // kill stops the bash process by its id; the wait is capped at 30 seconds
                    // before the templates are removed.
                    Process.Start("kill", server.Id.ToString()).WaitForExit();
                    server.WaitForExit(30000);
                    File.Delete(Path.Combine(templates, name + ".docx"));
                    File.Delete(Path.Combine(templates, name + "-bad.docx"));
                }
        }
    }
}
