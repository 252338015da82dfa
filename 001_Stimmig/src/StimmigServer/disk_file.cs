namespace StimmigServer;

using System.IO;
using System.Threading.Tasks;

/// <summary>A file on this drive, answered as it stands.</summary>
sealed class disk_file : Stimmig.stored_file
{
	string location;
	string kind;

	public disk_file(string location, string kind)
	{
		this.location = location;
		this.kind = kind;
	}

	public string path
	{
		get
		{
			return location;
		}
	}

	public string type
	{
		get
		{
			return kind;
		}
	}


	public Task<string> text()
	{
		// The file is read again on every call and nothing is held.
		return File.ReadAllTextAsync(location);
	}



}

/// <summary>Knows no names of people or groups.</summary>
sealed class nobody : people
{
	/// <summary>
	/// Every id, known or not, gives null, so no name is ever found.
	/// </summary>
	public string? person_name(string id)
	{
		return null;
	}

	public string? group_name(string id)
	{
		return null;
	}

	public string? group_for(string name)
	{
		return null;
	}
}
