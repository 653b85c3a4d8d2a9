// Stand-in for the loader's part camera module (Redux.Modules): whether a part's camera has the view.
namespace Redux.Modules
{
    public static partial class PartCameraController
    {
        public static bool Active { get; set; }
        public static void Deactivate() => Active = false;
    }
}
