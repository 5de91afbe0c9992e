// Stand-in for the model server's web services: answers from a model held in an XML file,
//   <model>
//     <object id="a" name="Alpha" type="Process" graph="a.png" data="template.docx">
//       <attribute name="size" value="3"/>
//       <relation name="child" target="b"/>
//     </object>
//   </model>
// where graph and data name files relative to the model file.
using SELVANO.VelveTo.WebServicesExtensions.SELVANOWebServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SELVANO.VelveTo.WebServicesExtensions
{
    public class SELVANOWebServicesClient
    {
        public const string MODEL_FILE_SETTING = "webservicesmodelfile";

        private IContextManager context;
        private string modelFile;
        private List<XElement> modelObjects;

        public SELVANOWebServicesClient(IContextManager context)
        {
            this.context = context;
        }

        /// <summary>
        /// The model is read when it is first asked for.
        /// </summary>
        private List<XElement> objects
        {
            get
            {
                if (modelObjects == null)
                {
                    modelFile = FileStore.getFullPath(context.getMandatoryApplicationSetting(MODEL_FILE_SETTING, "It names the model file that the web services answer from."));
                    modelObjects = XDocument.Load(modelFile).Root.Elements("object").ToList();
                }
                return modelObjects;
            }
        }

        private XElement getObject(string id)
        {
            XElement modelObject = objects.FirstOrDefault(o => (string)o.Attribute("id") == id);
            if (modelObject == null)
                throw new Exception("Object \"" + id + "\" was not found in the model");
            return modelObject;
        }

        private string getValue(XElement modelObject, string attribute)
        {
            Match related = Regex.Match(attribute, "^related\\(relation=\"([^\"]*)\"\\)$");
            if (related.Success)
                return string.Join(",", modelObject.Elements("relation").Where(r => (string)r.Attribute("name") == related.Groups[1].Value).Select(r => (string)r.Attribute("target")));
            if (attribute == "id" || attribute == "name" || attribute == "type")
                return (string)modelObject.Attribute(attribute) ?? "";
            return (string)modelObject.Elements("attribute").FirstOrDefault(a => (string)a.Attribute("name") == attribute)?.Attribute("value") ?? "";
        }

        public string getAttributeAsString(string objectId, string attributeName, string options)
        {
            return getValue(getObject(objectId), attributeName);
        }

        /// <summary>
        /// Splits a list of queried attributes at commas outside parentheses and quotes.
        /// </summary>
        private static List<string> splitAttributes(string attributes)
        {
            List<string> items = new List<string>();
            int depth = 0, start = 0;
            bool quoted = false;
            for (int i = 0; i <= attributes.Length; i++)
            {
                if (i == attributes.Length || (attributes[i] == ',' && depth == 0 && !quoted))
                {
                    if (attributes.Substring(start, i - start).Trim() != "")
                        items.Add(attributes.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (attributes[i] == '"') quoted = !quoted;
                else if (attributes[i] == '(' && !quoted) depth++;
                else if (attributes[i] == ')' && !quoted) depth--;
            }
            return items;
        }

        /// <summary>
        /// An attribute written as: name as="alias" carries the alias.
        /// </summary>
        private static string[] splitAlias(string attribute)
        {
            Match alias = Regex.Match(attribute, "^(.*?)\\s+as=\"([^\"]*)\"$");
            return alias.Success ? new[] { alias.Groups[1].Value, alias.Groups[2].Value } : new[] { attribute, attribute };
        }

        public string[] parseQueriedAttributes(string attributes)
        {
            return splitAttributes(attributes ?? "").Select(a => splitAlias(a)[1]).ToArray();
        }

        public ResultSet queryObjects(string query, string criteria, string sortBy, string attributes, string options)
        {
            List<XElement> found;
            Match list = Regex.Match(query.Trim(), "^\\[(.*)\\]((\\.[^.]+)*)$");
            if (list.Success)
            {
                found = list.Groups[1].Value.Split(',').Select(id => id.Trim()).Where(id => id != "").Select(getObject).ToList();
                foreach (string relation in list.Groups[2].Value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                    found = found.SelectMany(o => getValue(o, "related(relation=\"" + relation + "\")").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)).Distinct().Select(getObject).ToList();
            }
            else
                found = objects.Where(o => string.Equals((string)o.Attribute("type"), query.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (string term in Regex.Split(criteria ?? "", "\\s+AND\\s+", RegexOptions.IgnoreCase).Where(t => t.Trim() != ""))
            {
                Match condition = Regex.Match(term.Trim(), "^([^=<>]+?)\\s*(=|<>)\\s*\"([^\"]*)\"$");
                if (!condition.Success)
                    throw new Exception("Criteria \"" + term + "\" is not understood");
                bool equal = condition.Groups[2].Value == "=";
                found = found.Where(o => (getValue(o, condition.Groups[1].Value) == condition.Groups[3].Value) == equal).ToList();
            }

            if (!string.IsNullOrEmpty(sortBy))
            {
                string[] sort = sortBy.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                found = found.OrderBy(o => getValue(o, sort[0]), StringComparer.OrdinalIgnoreCase).ToList();
                if (sort.Length > 1 && sort[1].ToUpper() == "DESC")
                    found.Reverse();
            }

            List<string[]> queried = splitAttributes(attributes ?? "").Select(splitAlias).ToList();
            ResultSet result = new ResultSet();
            result.ChildElements = found.Select(o => new ResultObject()
            {
                Id = (string)o.Attribute("id"),
                ChildElements = queried.Select(a => new ValueElement() { Name = a[1], Value = getValue(o, a[0]) }).ToArray()
            }).ToArray();
            result.TotalResultsReturned = result.ChildElements.Length;
            return result;
        }

        private BinaryData getFile(string objectId, string fileAttribute)
        {
            string file = (string)getObject(objectId).Attribute(fileAttribute);
            if (file == null)
                return null;
            return new BinaryData() { Content = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(modelFile), file)), FileName = Path.GetFileName(file) };
        }

        public BinaryData getGraph(string symbol, string options)
        {
            return getFile(symbol, "graph");
        }

        public BinaryData getBinaryData(string objectId)
        {
            return getFile(objectId, "data");
        }
    }
}
