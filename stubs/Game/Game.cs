/*
 * Stand-in for the game, an engine build that is not rebuilt here. It only notes in its working
 * folder that it was started, so a PLAY click can be seen to start it.
 */
using System.IO;

class Game {
	static void Main() { File.AppendAllText("started.txt", "started\n"); }
}
