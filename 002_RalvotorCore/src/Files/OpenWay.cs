namespace Ralvotor.Core.Files;

/// <summary>How a new open is handled.</summary>
public enum OpenWay { Open, OpenFolder, ShowInFolder, Refuse }
