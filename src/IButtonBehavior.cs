/// <summary>
/// A button's reactions that ButtonBehaviorManager delivers to every behaviour on the button the pointer is over:
/// the pointer entering it, leaving it, and pressing it. Hovering does nothing unless a button reacts to it.
/// </summary>
public interface IButtonBehavior
{
    void ButtonEntered() { }
    void ButtonExited() { }
    void ButtonDown();
}
