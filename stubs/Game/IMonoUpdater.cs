// Stand-in for the game's list-driven updates: a thing the game updates from a list of its kind, kept by that kind.
public interface IMonoUpdater { }
