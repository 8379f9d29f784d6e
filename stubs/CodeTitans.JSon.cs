// Stand-in for the CodeTitans.JSon library, which no registry serves: the members the frontend
// calls, handed on to Newtonsoft.Json.
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace CodeTitans.JSon
{
    public interface IJSonObject
    {
        int Length { get; }
        IJSonObject this[int index] { get; }
        IJSonObject this[string name] { get; }
        string ToString();
    }

    public class JSonReader
    {
        public IJSonObject ReadAsJSonObject(string text)
        {
            return JSonToken.Wrap(JToken.Parse(text));
        }
    }

    class JSonToken : IJSonObject
    {
        readonly JToken m_Token;

        JSonToken(JToken token)
        {
            m_Token = token;
        }

        internal static IJSonObject Wrap(JToken token)
        {
            return token == null ? null : new JSonToken(token);
        }

        public int Length
        {
            get { return m_Token is JContainer ? ((JContainer)m_Token).Count : 0; }
        }

        public IJSonObject this[int index]
        {
            get { return Wrap(m_Token[index]); }
        }

        public IJSonObject this[string name]
        {
            get { return Wrap(((JObject)m_Token)[name]); }
        }

        public override string ToString()
        {
            JValue value = m_Token as JValue;
            return value != null ? Convert.ToString(value.Value, CultureInfo.InvariantCulture) : m_Token.ToString();
        }
    }
}
