using System.Collections.Generic;

namespace Rest
{
    public class ServerError
    {
        public string Message { get; set; }

        public IEnumerable<ModelError> Errors { get; set; }
    }
}
