namespace Rest
{
    public interface IQueryTranslator
    {
        string Translate(object query);
    }
}
