// Stand-in for the game "Idle Online.exe", which can't be had here: it writes its process id to
// game.log in its working folder and opens an empty window titled "Idle WarSeas Online" until it
// is closed.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main()
    {
        File.WriteAllText("game.log", Process.GetCurrentProcess().Id + Environment.NewLine);
        Application.Run(new Form { Text = "Idle WarSeas Online" });
    }
}
