// Stand-in for Android.Runtime.ResourceIdManager of the Android runtime, which exists only on a
// device. The generated Resource class calls it from its static constructors so that library
// resource ids are fixed up at start; without Android resources there is nothing to fix up.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
