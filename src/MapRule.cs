namespace DummyConfiguratorV2
{
    /// <summary>
    /// One hunting map row: from Level up the bots go to Map at X,Y; a random coordinate is
    /// chosen where RandomX or RandomY is set. The name only labels the row
    /// for its caller and is not kept.
    /// </summary>
    public sealed class MapRule
    {
        public MapRule(string name, int level, string map, int x, int y)
            : this(name, level, map, x, y, false, false)
        {
        }

        public MapRule(string name, int level, string map, int x, int y, bool randomX, bool randomY)
        {
            Level = level;
            Map = map;
            X = x;
            Y = y;
            RandomX = randomX;
            RandomY = randomY;
        }

        public int Level { get; private set; }
        public string Map { get; private set; }
        public int X { get; private set; }
        public int Y { get; private set; }
        public bool RandomX { get; private set; }
        public bool RandomY { get; private set; }
    }
}
