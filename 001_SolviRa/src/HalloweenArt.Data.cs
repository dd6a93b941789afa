namespace SolviRa
{
    // The art's data half: one blank picture (a clear 1x1 PNG) under each name the screens ask for.
    internal static partial class HalloweenArt
    {
        private const string Blank = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        static HalloweenArt()
        {
            foreach (string name in new[] { "pumpkin", "web", "bats", "ghost" }) Data[name] = Blank;
        }
    }
}
