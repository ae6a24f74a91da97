// Stand-in for the game client, which can't be had here: when started it writes into its working
// directory that it was started and from which folder, and ends.
using System;
using System.IO;

static class Game {
    static void Main() {
        File.WriteAllText("game-started.txt", "The game was started from " + Environment.CurrentDirectory + Environment.NewLine);
    }
}
