using System;

namespace MixShot
{
    // What the version manifest announces: the release number and its download page.
    internal sealed class UpdateInfo
    {
        public Version Version;
        public string Url;
    }
}
