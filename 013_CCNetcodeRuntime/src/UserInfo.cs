/// <summary>
/// Carries a user's id, level, name and premium flag in protected fields with no setters here, so
/// only subclasses fill them, and a new instance holds 0, 0, null and false. ToString and
/// ToDisplayString both give "id:level:name:premium", for example "42:7:Hero:True", with a null
/// name formatted as an empty segment.
/// </summary>
public class UserInfo
{
	protected int userId;
	protected short level;
	protected string name;
	protected bool isPremium;

	public UserInfo()
	{
	}

	public short get_Level()
	{
		return this.level;
	}

	public string get_Name()
	{
		return this.name;
	}

	public virtual string ToDisplayString()
	{
		return string.Format("{0}:{1}:{2}:{3}", new object[]
		{
			this.get_UserID(),
			this.get_Level(),
			this.get_Name(),
			this.get_Premium()
		});
	}

	public int get_UserID()
	{
		return this.userId;
	}

	public override string ToString()
	{
		return string.Format("{0}:{1}:{2}:{3}", new object[]
		{
			this.get_UserID(),
			this.get_Level(),
			this.get_Name(),
			this.get_Premium()
		});
	}

	public bool get_Premium()
	{
		return this.isPremium;
	}

	public short GetLevel()
	{
		return this.level;
	}

	public string GetName()
	{
		return this.name;
	}

	public bool HasPremium()
	{
		return this.isPremium;
	}

	public int GetUserId()
	{
		return this.userId;
	}
}
