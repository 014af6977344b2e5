// STAND-IN: a plain replacement for the game client. The lobby stand-in serves it as the patched
// client; when the launcher starts it, it writes the arguments it received, one a line, and its
// working folder to client-run.txt in that folder, and exits.
using System;
using System.IO;

File.WriteAllLines("client-run.txt", [Environment.CurrentDirectory, .. args]);
