using System.Runtime.InteropServices;

namespace BribeRex;

/// <summary>TextBox.PlaceholderText für .NET Framework: der Hinweis als Windows-Cue-Banner.</summary>
internal static class CueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            set
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;   // Mono: kein Cue-Banner
                void Send() => SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, value);
                if (box.IsHandleCreated) Send();
                else box.HandleCreated += (_, _) => Send();
            }
        }
    }
}
