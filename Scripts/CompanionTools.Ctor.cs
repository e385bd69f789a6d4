public partial class CompanionTools
{
	/// <summary>
	/// Only stores both arguments; neither is checked for null here.
	/// </summary>
	public CompanionTools(CompanionData data, CompanionAvatar avatar)
	{
		companionData = data;
		this.avatar = avatar;
	}
}
