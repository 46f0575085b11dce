/*
 * Provides an Initialize entry point whose empty body does nothing.
 */
namespace App.Licensing
{
    public static class AssemblyResolver
    {
        public static void Initialize()
        {
        }
    }
}
