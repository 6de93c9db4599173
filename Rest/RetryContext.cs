/*
 * Carries the outcome of one attempt: whether it succeeded and, in the generic form, its result.
 */
namespace Rest
{
    public class RetryContext
    {
        public bool Succeed { get; set; }
    }

    public class RetryContext<TResult> : RetryContext
    {
        public TResult Result { get; set; }
    }
}
