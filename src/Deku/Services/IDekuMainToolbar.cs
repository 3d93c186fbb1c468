namespace Deku.Services;

public interface IDekuMainToolbar
{
    void GoBack();
    void GoForward();
}
