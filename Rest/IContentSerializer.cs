using System.Text;

namespace Rest
{
    public interface IContentSerializer
    {
        string ContentType { get; }

        string Accept { get; }

        Encoding Encoding { get; }

        TResult Deserialize<TResult>(string value);

        string Serialize(object value, bool indent);
    }
}
