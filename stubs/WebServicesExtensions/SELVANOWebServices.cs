// Stand-in for the data types of the model server's web services.
namespace SELVANO.VelveTo.WebServicesExtensions.SELVANOWebServices
{
    public class GenericElement
    {
        public GenericElement[] ChildElements;
    }

    public class ResultSet : GenericElement
    {
        public int TotalResultsReturned;
    }

    public class ResultObject : GenericElement
    {
        public string Id;

        /// <summary>
        /// An object's children are its queried values.
        /// </summary>
        public new ValueElement[] ChildElements
        {
            get { return (ValueElement[])base.ChildElements; }
            set { base.ChildElements = value; }
        }
    }

    public class ValueElement : GenericElement
    {
        public string Name;
        public string Value;
    }

    public class BinaryData
    {
        public byte[] Content;
        public string FileName;
    }
}
