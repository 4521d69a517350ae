namespace MixShot
{
    // The button the user picked in the update window.
    internal enum UpdateChoice { Download, Later, Skip }
}
