/// <summary>
/// A verb aimed at one object or character, named by Target.
/// </summary>
public interface ITargetedVerb
{
    string Target { get; set; }
}
