/*
 * One validation error reported by the server: the affected property name and its message.
 */
namespace Rest
{
    public class ModelError
    {
        public string PropertyName { get; set; }

        public string Message { get; set; }
    }
}
