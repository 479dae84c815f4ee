/*
 * A StringWriter whose Encoding reports UTF-8 without a byte-order mark. XML writers built on it
 * therefore declare utf-8 instead of utf-16.
 */
using System.IO;
using System.Text;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return new UTF8Encoding(false); }
        }
    }
}
