// Stand-in for the outside program dec64loader2022.exe that the host runs before it starts its instances.
// The real loader is not part of this source; this one writes nothing to stderr and exits with 0.
internal static class Program
{
    private static void Main()
    {
    }
}
