// Stand-in for the game, which can't be had here: it notes each start in started.log in its
// working directory and exits.
File.AppendAllText("started.log", DateTime.Now.ToString("o") + Environment.NewLine);
