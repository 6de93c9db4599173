namespace Asn1Codec
{
  internal sealed class Annotation : CloneableBase
  {
  	private string key;
  	private string value;

  	public void SetKey(string newKey)
  	{
  		key = newKey;
  	}

  	public void SetValue(string newValue)
  	{
  		value = newValue;
  	}

  	public string GetKey()
  	{
  		return key;
  	}

  	public string GetValue()
  	{
  		return value;
  	}
  }
}
