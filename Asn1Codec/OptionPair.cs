/*
 * Holds one named option value. AppendValue joins text with a single space, so "a" then "b" gives
 * "a b", and an empty value gets no leading space.
 */
namespace Asn1Codec
{
	internal sealed class OptionPair : CloneableBase
	{
		public OptionPair() : this("", "")
		{
		}

    	private string key = "";
    	private string value = "";

    	public OptionPair(string key, string value)
    	{
        	this.key = key;
        	this.value = value;
    	}

    	public string GetKey()
    	{
        	return key;
    	}

    	public void SetValue(string text)
    	{
        	value = text;
    	}

    	public string GetValue()
    	{
        	return value;
    	}

    	public void AppendValue(string text)
    	{
        	if (value.Length > 0)
        	{
            	value += " ";
        	}
        	value += text;
    	}

    	public bool MatchesKey(string name)
    	{
        	return TextUtil.W(name, key);
    	}
	}
}
