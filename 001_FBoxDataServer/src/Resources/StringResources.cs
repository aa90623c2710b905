namespace FBoxDataServer.Resources
{
    /// <summary>
    /// The code's hidden string table, which the first commit does not hold. Each id gives a
    /// neutral text made from the id alone, so the names PathManager builds stay distinct.
    /// </summary>
    internal static class StringResources
    {
        internal static object b3bcdopwY2(int id)
        {
            return "res" + id;
        }
    }
}
