/*
 * Holds the HTTP verb strings that RestClient uses as request methods.
 */
namespace Rest
{
    public static class HttpMethod
    {
        public static string Get = "GET";

        public static string Post = "POST";

        public static string Put = "PUT";

        public static string Delete = "DELETE";
    }
}
