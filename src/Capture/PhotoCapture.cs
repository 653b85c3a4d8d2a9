using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MunShot.Capture
{
    // Takes the photo: the rendered frame, with photo mode's look but none of its windows, markers
    // or handles, cut to the frame shape and saved as a PNG under the game's data folder.
    public sealed class PhotoCapture
    {
        // Ticks from Take to the grab. Started hides the windows at once, but the markers and handles
        // go in PhotoMode's Tick after the first one, so the frame rendered after that is the first
        // clean one, and the second Tick is the first that can read it.
        const int TicksBeforeGrab = 2;

        // The folder under Application.persistentDataPath the photos go into.
        public const string Folder = "MunShot/Photos";

        readonly Action<string> _logInfo;
        readonly Action<string> _logError;

        int _ticksLeft;
        Texture2D _screen;
        Texture2D _photo;

        // Raised by Take, before anything is grabbed: whoever shows something on screen hides it.
        public event Action Started;

        // Raised when the photo is saved or failed, with the status to show the player; null when
        // there is nothing to tell (Cancel).
        public event Action<string> Finished;

        public bool IsCapturing { get; private set; }

        // What the photo keeps of the rendered frame.
        public FrameShape Crop { get; set; }

        public PhotoCapture(Action<string> logInfo, Action<string> logError)
        {
            _logInfo = logInfo ?? throw new ArgumentNullException(nameof(logInfo));
            _logError = logError ?? throw new ArgumentNullException(nameof(logError));
        }

        // Starts a photo; the grab follows a couple of Ticks later. Ignored while one is being taken.
        public void Take()
        {
            if (IsCapturing) return;
            IsCapturing = true;
            _ticksLeft = TicksBeforeGrab;
            Started?.Invoke();
        }

        // Called once a frame, open or closed.
        public void Tick()
        {
            if (!IsCapturing || --_ticksLeft > 0) return;

            string status;
            try
            {
                string path = Grab();
                _logInfo($"Photo mode: photo saved to '{path}'.");
                status = Localization.Format("MunShot/Status/PhotoSaved", path);
            }
            catch (Exception e)
            {
                _logError($"Photo mode: couldn't take the photo: {e}");
                status = Localization.Format("MunShot/Status/PhotoFailed", e.Message);
            }
            FreeTextures();
            // Cleared before Finished, so whoever is told sees photo mode ready for the next one.
            IsCapturing = false;
            Finished?.Invoke(status);
        }

        // Drops a photo that's being taken. Whoever hid something for it is told with a null status.
        public void Cancel()
        {
            if (!IsCapturing) return;
            FreeTextures();
            IsCapturing = false;
            _logInfo("Photo mode: photo cancelled.");
            Finished?.Invoke(null);
        }

        // Reads the screen, cuts it to Crop and writes the file; returns its path.
        string Grab()
        {
            _screen = ScreenCapture.CaptureScreenshotAsTexture();
            if (_screen == null) throw new InvalidOperationException("the screen couldn't be read");

            // Whole pixels of the frame the guides show: 1920×1080 at Square keeps (420, 0, 1080, 1080).
            Rect frame = PhotoFrame.Fit(_screen.width, _screen.height, Crop);
            int x = Mathf.Clamp(Mathf.RoundToInt(frame.x), 0, _screen.width - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(frame.y), 0, _screen.height - 1);
            int width = Mathf.Clamp(Mathf.RoundToInt(frame.width), 1, _screen.width - x);
            int height = Mathf.Clamp(Mathf.RoundToInt(frame.height), 1, _screen.height - y);

            byte[] png;
            if (width == _screen.width && height == _screen.height)
            {
                png = _screen.EncodeToPNG();
            }
            else
            {
                // Row by row out of the whole screen's pixels, both bottom-up.
                Color[] screen = _screen.GetPixels();
                Color[] kept = new Color[width * height];
                for (int row = 0; row < height; row++)
                    Array.Copy(screen, (y + row) * _screen.width + x, kept, row * width, width);
                _photo = new Texture2D(width, height, TextureFormat.RGB24, false);
                _photo.SetPixels(kept);
                _photo.Apply();
                png = _photo.EncodeToPNG();
            }
            if (png == null || png.Length == 0) throw new InvalidOperationException("the picture couldn't be encoded");

            string folder = Path.Combine(Application.persistentDataPath, Folder);
            Directory.CreateDirectory(folder);
            string path = FreePath(folder);
            File.WriteAllBytes(path, png);
            return path;
        }

        // A name stamped with the local time, numbered when a photo of the same second is there:
        // "MunShot 2024-05-01 18-30-12.png", then "MunShot 2024-05-01 18-30-12 (2).png".
        static string FreePath(string folder)
        {
            string stamp = "MunShot " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
            string path = Path.Combine(folder, stamp + ".png");
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, $"{stamp} ({n}).png");
            return path;
        }

        void FreeTextures()
        {
            if (_screen != null) Object.Destroy(_screen);
            if (_photo != null) Object.Destroy(_photo);
            _screen = null;
            _photo = null;
        }
    }
}
