namespace Asn1Codec
{
  internal sealed class ItemInfo : CloneableBase
  {
  	private int sequence = 0;
  	private int revision = 0;
  	private int priority = 0;
  	private string title = "";
  	private string location = "";
  	private string description = "";
  	private string tag = "";
  	private string label = "";
  	private string code = "";
  	private string summary = "";
  	private string origin = "";

  	public void SetSequence(int value)
  	{
  		sequence = value;
  	}

  	public void SetRevision(int value)
  	{
  		revision = value;
  	}

  	public void SetPriority(int value)
  	{
  		priority = value;
  	}

  	public void SetTitle(string value)
  	{
  		title = value;
  	}

  	public void SetLocation(string value)
  	{
  		location = value;
  	}

  	public void SetDescription(string value)
  	{
  		description = value;
  	}

  	public void SetSummary(string value)
  	{
  		summary = value;
  	}

  	public int GetSequence()
  	{
  		return sequence;
  	}

  	public int GetRevision()
  	{
  		return revision;
  	}

  	public int GetPriority()
  	{
  		return priority;
  	}

  	public string GetTitle()
  	{
  		return title;
  	}

  	public string GetLocation()
  	{
  		return location;
  	}

  	public string GetDescription()
  	{
  		return description;
  	}

  	public string GetTag()
  	{
  		return tag;
  	}

  	public string GetLabel()
  	{
  		return label;
  	}

  	public string GetCode()
  	{
  		return code;
  	}

  	public string GetSummary()
  	{
  		return summary;
  	}

  	public string GetOrigin()
  	{
  		return origin;
  	}
  }
}
