using System;

namespace VRC.CreatorCompanion.Core
{
    public class UnityWindow
    {
        public static UnityWindow GetUnityWindowFromPath(string projectPath) => throw new NotImplementedException();

        public bool BringToFront() => throw new NotImplementedException();
    }
}
