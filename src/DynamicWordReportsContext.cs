using SELVANO.VelveTo.WebServicesExtensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVANO.VelveTo.DynamicWordReports
{
    public class DynamicWordReportsContext : SELVANOWebServicesExtensionsContext
    {
        public WordReport currentWordFile;
        private List<int> usedIntegers = new List<int>();
        public Dictionary<string, byte[]> loadedTemplates = new Dictionary<string, byte[]>();
        public Dictionary<string, string> reportNames = new Dictionary<string, string>();

        public const string WORD_PROCESSING_DOCUMENT_MEDIA_TYPE = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        public const string PDF_DOCUMENT_MEDIA_TYPE = "application/pdf";

        public const string SOLUTION_SPECIFIC_CUSTOM_FUNCTIONS_NAMESPACE = "SELVANO.VelveTo.DynamicWordReports.ExpressionEngineFunctions";

        public const string DEFAULT_FILE_TEMPLATE_PARAMETER = "report"; // The name of the parameter containing the location of the report template. This must be given for the file when compiling by the API.
        public const string DEFAULT_FILE_FORMAT_PARAMETER = "reportformat"; // The name of the parameter containing the file format (Word or PDF) for the report to be compiled. Includes also a possibility to give a file name (name.docx or name.pdf)
        public const string DEFAULT_SELVANO_TEMPLATE_ID_PARAMETER = "qprtemplateid"; // The name of the parameter containing the selvano hash of the file template. This is optional because the file itself can reference file in different ways

        public const string DWR_TEMPLATES_PHYSICAL_PATH_SETTING = "dwrtemplatesphysicalpath";

        /// <summary>
        /// When no file store is given, templates are read from the directory set in the
        /// templates-path application setting, limited to docx and docm files.
        /// </summary>
        public DynamicWordReportsContext(Dictionary<string, string> applicationSettings, FileStore fileStore = default(FileStore)) : base(appendApplicationSettings(applicationSettings), getEnabledContextServices())
        {
            var fileEndings = new List<string>();
            fileEndings.Add("docx");
            fileEndings.Add("docm");

            if (fileStore == null)
                this.fileStore = new FileStore(getMandatoryApplicationSetting(DWR_TEMPLATES_PHYSICAL_PATH_SETTING, ""), fileEndings, FileStoreMode.directory, true);
            else
                this.fileStore = fileStore;
        }


        /// <summary>
        /// Writes into the caller's dictionary rather than into a copy, so the caller's settings
        /// also carry the function namespace afterwards.
        /// </summary>
        private static Dictionary<string, string> appendApplicationSettings(Dictionary<string, string> applicationSettings)
        {
            applicationSettings["applicationexpressionfunctionsnamespace"] = SOLUTION_SPECIFIC_CUSTOM_FUNCTIONS_NAMESPACE;

            return applicationSettings;
        }


        /// <summary>
        /// Only these context services are enabled for report generation.
        /// </summary>
        private static ContextService[] getEnabledContextServices()
        {
            List<ContextService> allowedContextServices = new List<ContextService>()
            {
                ContextService.expressionEngine,
                ContextService.fileStore,
                ContextService.sqlProcessing,
                ContextService.sqlQuery,
            };

            return allowedContextServices.ToArray();
        }

        /// <summary>
        /// This method creates new unique integers. Guid.NewGuid() method wasn't usable because the ID must begin with letter: "Another uniqueness requirement is that the first character of ID must be a Latin alphabet letter (lowercase or uppercase). The remaining characters can be letters, dash ("-")" https://msdn.microsoft.com/en-us/library/documentformat.openxml.wordprocessing.alternatechunk(v=office.14)
        /// Theoretically this method can create some problems.
        /// </summary>
        /// <returns></returns>
        public uint getUniqueInteger()
        {
            Random rand = new Random();
            int newID;
            do
            {
                newID = rand.Next();
            } while (usedIntegers.Contains(newID));

            usedIntegers.Add(newID);
            // Random.Next never returns a negative number, so this cast cannot wrap.
            return (uint)newID;
        }
    }
}
