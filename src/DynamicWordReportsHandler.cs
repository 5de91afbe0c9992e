/*
 * Serves a generated Word report over HTTP. It collects the web.config app settings and every
 * named query-string and form value, and passes them to WordReport along with the template chosen
 * by the request. The result is written back as Word, or converted to PDF by running LibreOffice's
 * soffice on a temporary copy. Any exception, including one from the conversion, becomes a 500
 * response that lists the message of that exception and of each inner exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Configuration;

namespace SELVANO.VelveTo.DynamicWordReports
{
    /// <summary>
    /// Answers DynamicWordReports.ashx?report=/folder/template.docx&amp;param1=value1 with the report,
    /// as Word or, with reportformat=pdf or a name ending in .pdf, as PDF.
    /// </summary>
    public class DynamicWordReportsHandler : IHttpHandler
    {
        public bool IsReusable
        {
            // ASP.NET may reuse one instance for many requests. The class has no fields, so all
            // state stays local to ProcessRequest.
            get { return true; }
        }

        public void ProcessRequest(HttpContext httpContext)
        {
            HttpRequest request = httpContext.Request;
            HttpResponse response = httpContext.Response;
            try
            {
                Dictionary<string, string> settings = new Dictionary<string, string>();
                foreach (string key in WebConfigurationManager.AppSettings.AllKeys)
                    settings[key] = WebConfigurationManager.AppSettings[key];

                // Every request parameter is a report parameter
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                // Form values are read after the query string, so a key given in both takes the
                // form's value. A value without a name, such as ?abc, has a null key and is
                // skipped.
                foreach (var collection in new[] { request.QueryString, request.Form })
                    foreach (string key in collection.AllKeys)
                        if (key != null)
                            parameters[key] = collection[key];

                DynamicWordReportsContext context = new DynamicWordReportsContext(settings);
                using (WordReport report = new WordReport(request[DynamicWordReportsContext.DEFAULT_FILE_TEMPLATE_PARAMETER], request[DynamicWordReportsContext.DEFAULT_SELVANO_TEMPLATE_ID_PARAMETER], null, parameters, context))
                {
                    byte[] content = report.getContentAsByteArray();
                    // The format parameter holds either a format or a whole file name, and
                    // containing a dot decides which. For example, sales.pdf gives the file name
                    // sales.pdf with PDF content, while pdf gives reportName.pdf.
                    string format = request[DynamicWordReportsContext.DEFAULT_FILE_FORMAT_PARAMETER] ?? "docx";
                    string fileName = format.Contains(".") ? format : report.reportName + "." + report.wordFileExtension;
                    string mediaType = DynamicWordReportsContext.WORD_PROCESSING_DOCUMENT_MEDIA_TYPE;
                    // The check ignores case, so PDF or Sales.PDF also convert.
                    if (format.ToLower() == "pdf" || format.ToLower().EndsWith(".pdf"))
                    {
                        content = convertToPdf(content, report.wordFileExtension);
                        mediaType = DynamicWordReportsContext.PDF_DOCUMENT_MEDIA_TYPE;
                        if (!format.Contains("."))
                            fileName = report.reportName + ".pdf";
                    }
                    response.ContentType = mediaType;
                    response.AddHeader("Content-Disposition", report.contentDispositionType + "; filename=\"" + fileName + "\"");
                    response.BinaryWrite(content);
                }
            }
            catch (Exception e)
            {
                // Drops whatever output was buffered so far, so that a partly written report does
                // not precede the error page.
                response.Clear();
                response.StatusCode = 500;
                response.ContentType = "text/html";
                response.Write("<html><body><h1>The report could not be made</h1>");
                // Each message is HTML-encoded and gets its own paragraph, following
                // InnerException down the chain.
                for (Exception error = e; error != null; error = error.InnerException)
                    response.Write("<p>" + HttpUtility.HtmlEncode(error.Message) + "</p>");
                response.Write("</body></html>");
            }
        }

        /// <summary>
        /// Converts a Word document to PDF with LibreOffice.
        /// </summary>
        private static byte[] convertToPdf(byte[] content, string wordFileExtension)
        {
            // A new folder for each call keeps simultaneous conversions apart. It also holds a
            // separate LibreOffice user profile, which is passed to soffice below.
            string folder = Path.Combine(Path.GetTempPath(), "dwr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string wordFile = Path.Combine(folder, "report." + wordFileExtension);
                File.WriteAllBytes(wordFile, content);
                // soffice is found on the PATH. It names its output after the input, so the result
                // is report.pdf in the same folder.
                ProcessStartInfo startInfo = new ProcessStartInfo("soffice", "-env:UserInstallation=file://" + folder + "/profile --headless --convert-to pdf --outdir \"" + folder + "\" \"" + wordFile + "\"") { UseShellExecute = false };
                using (Process process = Process.Start(startInfo))
                    process.WaitForExit();
                string pdfFile = Path.Combine(folder, "report.pdf");
                // The exit code is not read, so a missing output file is the only sign that
                // conversion failed.
                if (!File.Exists(pdfFile))
                    throw new Exception("Converting the report to PDF failed");
                return File.ReadAllBytes(pdfFile);
            }
            finally
            {
                // Runs even when conversion throws, removing the profile and both files. By this
                // point the PDF bytes have already been read into memory.
                Directory.Delete(folder, true);
            }
        }
    }
}
