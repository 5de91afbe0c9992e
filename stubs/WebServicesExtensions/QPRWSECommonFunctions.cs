// Stand-in for the host framework's common helper functions.
using SELVANO.VelveTo.ExpressionLanguage;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace SELVANO.VelveTo.WebServicesExtensions
{
    public static class QPRWSECommonFunctions
    {
        private static Random random = new Random();

        public static string removeInvalidXMLChars(string text)
        {
            if (text == null)
                return null;
            return new string(text.Where(c => c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xFFFD)).ToArray());
        }

        /// <summary>
        /// Word's typographic quotes become plain ones, so that tags typed in Word parse.
        /// </summary>
        public static string replaceQuotationMarks(string text)
        {
            return text.Replace('“', '"').Replace('”', '"').Replace('„', '"').Replace('‘', '\'').Replace('’', '\'');
        }

        public static string getRandomHexBinaryString()
        {
            lock (random)
                return random.Next().ToString("X8");
        }

        public static string getUniqueXmlItemID()
        {
            return "_" + Guid.NewGuid().ToString("N");
        }

        public static string convertObjectToString(object value, string dateFormat)
        {
            if (value == null)
                return "";
            if (value is DateTime)
                return ((DateTime)value).ToString(dateFormat, CultureInfo.InvariantCulture);
            if (value is DataArray)
            {
                DataArray array = (DataArray)value;
                return string.Join(", ", Enumerable.Range(0, array.count()).Select(i => convertObjectToString(array.getItem(i), dateFormat)));
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static string presentObjectAsString(object value, string dateFormat)
        {
            return convertObjectToString(value, dateFormat);
        }

        /// <summary>
        /// Converts a parameter value to the data type that a parameter tag names.
        /// </summary>
        public static object convertToType(object value, string datatype)
        {
            if (value == null || string.IsNullOrEmpty(datatype) || datatype.ToLower() == "none")
                return value;
            try
            {
                switch (datatype.ToLower())
                {
                    case "string": return convertObjectToString(value, "yyyy-MM-dd");
                    case "integer": return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    case "double": return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case "boolean": return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    case "datetime": return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Value \"" + value + "\" can not be converted to " + datatype, e);
            }
            throw new Exception("Unknown data type \"" + datatype + "\"");
        }

        public static string removeInvalidFileNameChars(string name)
        {
            if (name == null)
                return null;
            // The characters that Windows refuses in a file name
            return new string(name.Where(c => c >= 0x20 && !"\\/:*?\"<>|".Contains(c)).ToArray());
        }

        public static Dictionary<K, V> mergeDictionaries<K, V>(Dictionary<K, V> first, Dictionary<K, V> second)
        {
            Dictionary<K, V> result = first == null ? new Dictionary<K, V>() : new Dictionary<K, V>(first);
            if (second != null)
                foreach (var pair in second)
                    result[pair.Key] = pair.Value;
            return result;
        }

        /// <summary>
        /// Trims the margins that are exactly the given colour; null when nothing else is left.
        /// </summary>
        public static Bitmap cropSingleColorMarginsFromImage(Bitmap image, Color color)
        {
            int argb = color.ToArgb();
            Func<int, int, bool> isOther = (x, y) => image.GetPixel(x, y).ToArgb() != argb;
            int top = 0, bottom = image.Height - 1, left = 0, right = image.Width - 1;
            while (top <= bottom && !Enumerable.Range(0, image.Width).Any(x => isOther(x, top))) top++;
            if (top > bottom)
                return null;
            while (!Enumerable.Range(0, image.Width).Any(x => isOther(x, bottom))) bottom--;
            while (!Enumerable.Range(top, bottom - top + 1).Any(y => isOther(left, y))) left++;
            while (!Enumerable.Range(top, bottom - top + 1).Any(y => isOther(right, y))) right--;
            return cropImage(image, top, image.Width - 1 - right, image.Height - 1 - bottom, left);
        }

        /// <summary>
        /// Cuts that many pixels off each side; null when nothing is left.
        /// </summary>
        public static Bitmap cropImage(Bitmap image, int top, int right, int bottom, int left)
        {
            int width = image.Width - left - right;
            int height = image.Height - top - bottom;
            if (width <= 0 || height <= 0)
                return null;
            Bitmap result = image.Clone(new Rectangle(left, top, width, height), image.PixelFormat);
            result.SetResolution(image.HorizontalResolution, image.VerticalResolution);
            return result;
        }
    }
}
