namespace Asn1Codec
{
  internal sealed class FieldBag : CloneableBase
  {
  	private string primary = "";
  	private string secondary = "";
  	private string tertiary = "";

  	public void SetPrimary(string value)
  	{
  		primary = value;
  	}

  	public void SetSecondary(string value)
  	{
  		secondary = value;
  	}

  	public void SetTertiary(string value)
  	{
  		tertiary = value;
  	}

  	public string GetPrimary()
  	{
  		return primary;
  	}

  	public string GetSecondary()
  	{
  		return secondary;
  	}

  	public string GetTertiary()
  	{
  		return tertiary;
  	}
  }
}
