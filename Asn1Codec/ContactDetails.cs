namespace Asn1Codec
{
  internal sealed class ContactDetails : CloneableBase
  {
  	private string name;
  	private string email;
  	private string phone;
  	private string address;
  	private int rating;
  	private string notes;

  	public void SetName(string value)
  	{
  		name = value;
  	}

  	public void SetEmail(string value)
  	{
  		email = value;
  	}

  	public void SetRating(int value)
  	{
  		rating = value;
  	}

  	public void SetPhone(string value)
  	{
  		phone = value;
  	}

  	public void SetAddress(string value)
  	{
  		address = value;
  	}

  	public void SetNotes(string value)
  	{
  		notes = value;
  	}

  	public string GetName()
  	{
  		return name;
  	}

  	public string GetEmail()
  	{
  		return email;
  	}

  	public string GetAddress()
  	{
  		return address;
  	}

  	public string GetPhone()
  	{
  		return phone;
  	}

  	public int GetRating()
  	{
  		return rating;
  	}

  	public string GetNotes()
  	{
  		return notes;
  	}
  }
}
