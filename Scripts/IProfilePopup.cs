/// <summary>
/// Lets callers close a profile popup without knowing its concrete type.
/// </summary>
public interface IProfilePopup
{
    void ClosePopup();
}
