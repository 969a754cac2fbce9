namespace App.Support
{
    /// <summary>
    /// Stand-in for the program's hidden string resources. By the owner's rule (DEVELOPERS.md)
    /// they are not decoded: it hands back the id as text.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
