namespace taltarex.Interface
{
    /// <summary>
    /// One suggestion for the search box; its text is what ToString gives.
    /// </summary>
    public abstract class Common
    {
    }
}
