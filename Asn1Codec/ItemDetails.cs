namespace Asn1Codec
{
  internal sealed class ItemDetails : CloneableBase
  {
  	private string identifier;
  	private string category;
  	private string source;
  	private string target;
  	private string prefix;
  	private string region;
  	private string scope;
  	private string suffix;
  	private string format;
  	private string version;
  	private string mode;
  	private int limit;
  	private ObjectList choices;
  	private ObjectList options;

  	public void SetIdentifier(string value)
  	{
  		identifier = value;
  	}

  	public void SetCategory(string value)
  	{
  		category = value;
  	}

  	public void SetSource(string value)
  	{
  		source = value;
  	}

  	public void SetTarget(string value)
  	{
  		target = value;
  	}

  	public void SetMode(string value)
  	{
  		mode = value;
  	}

  	public void SetLimit(int value)
  	{
  		limit = value;
  	}

  	public void SetRegion(string value)
  	{
  		region = value;
  	}

  	public void SetScope(string value)
  	{
  		scope = value;
  	}

  	public void SetPrefix(string value)
  	{
  		prefix = value;
  	}

  	public void SetSuffix(string value)
  	{
  		suffix = value;
  	}

  	public void SetFormat(string value)
  	{
  		format = value;
  	}

  	public void SetVersion(string value)
  	{
  		version = value;
  	}

  	public void SetChoices(ObjectList value)
  	{
  		choices = new ObjectList();
  		choices.s(value);
  	}

  	public void SetOptions(ObjectList value)
  	{
  		options = new ObjectList();
  		options.s(value);
  	}

  	public string GetIdentifier()
  	{
  		return identifier;
  	}

  	public string GetCategory()
  	{
  		return category;
  	}

  	public string GetSource()
  	{
  		return source;
  	}

  	public string GetTarget()
  	{
  		return target;
  	}

  	public string GetMode()
  	{
  		return mode;
  	}

  	public string GetRegion()
  	{
  		return region;
  	}

  	public int GetLimit()
  	{
  		return limit;
  	}

  	public string GetScope()
  	{
  		return scope;
  	}

  	public string GetPrefix()
  	{
  		return prefix;
  	}

  	public string GetSuffix()
  	{
  		return suffix;
  	}

  	public string GetFormat()
  	{
  		return format;
  	}

  	public string GetVersion()
  	{
  		return version;
  	}

  	public ObjectList GetChoices()
  	{
  		return choices;
  	}

  	public ObjectList GetOptions()
  	{
  		return options;
  	}
  }
}
