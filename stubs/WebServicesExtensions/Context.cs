// Stand-in for the host framework SELVANO.VelveTo.WebServicesExtensions, which can't be had:
// the context that a report runs in, with its settings, file store, expression engine,
// model server client and logger.
using SELVANO.VelveTo.ExpressionLanguage;
using System;
using System.Collections.Generic;

namespace SELVANO.VelveTo.WebServicesExtensions
{
    public enum ContextService { expressionEngine, fileStore, sqlProcessing, sqlQuery }

    public enum LogLevel { INFO, WARN }

    public interface IContextManager
    {
        Dictionary<string, string> getApplicationSettings();
        string getMandatoryApplicationSetting(string name, string description);
        FileStore getFileStore();
        SELVANOWebServicesClient getWebServicesClient();
    }

    public class Logger
    {
        public void writeLog(string message, LogLevel level)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    public class SELVANOWebServicesExtensionsContext : IContextManager
    {
        protected FileStore fileStore;
        private Dictionary<string, string> applicationSettings;
        private ExpressionEngine expressionEngine;
        private SELVANOWebServicesClient webServicesClient;
        private Logger logger = new Logger();

        public SELVANOWebServicesExtensionsContext(Dictionary<string, string> applicationSettings, ContextService[] enabledServices)
        {
            this.applicationSettings = applicationSettings;
            expressionEngine = new ExpressionEngine(this);
        }

        public Dictionary<string, string> getApplicationSettings()
        {
            return applicationSettings;
        }

        public string getMandatoryApplicationSetting(string name, string description)
        {
            string value;
            if (!applicationSettings.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
                throw new ContextException("Application setting \"" + name + "\" is missing or empty. " + description, "Setting", name);
            return value;
        }

        public FileStore getFileStore()
        {
            return fileStore;
        }

        public ExpressionEngine getExpressionEngine()
        {
            return expressionEngine;
        }

        public SELVANOWebServicesClient getWebServicesClient()
        {
            if (webServicesClient == null)
                webServicesClient = new SELVANOWebServicesClient(this);
            return webServicesClient;
        }

        public Logger getLogger()
        {
            return logger;
        }
    }

    public class ContextException : Exception
    {
        public ContextException(string message, string contextName, string contextContent, Exception inner = null)
            : base((message ?? inner?.Message) + " (" + contextName + ": " + contextContent + ")", inner)
        {
        }
    }
}
