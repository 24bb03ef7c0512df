namespace ElvaTor.Resources
{
    /// <summary>
    /// Names the error texts that ExceptionService.ShowErrorAsync loads through a ResourceManager:
    /// Exceptions.resx, embedded under this type's full name. Each entry holds "title;message".
    /// </summary>
    internal class Exceptions
    {
    }
}
