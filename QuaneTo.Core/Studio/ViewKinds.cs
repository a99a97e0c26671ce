namespace QuaneTo.Core.Studio;

/// <summary>The kinds of outside force a control answers to; Keyboard is the default.</summary>
public enum InfluenceKind { Keyboard, People, Data, Date, Room }

/// <summary>What a view block shows.</summary>
public enum BlockKind { Value, Level, Limits, Pulse, Music, Participants, Engagement, Events, Why, Join }

public enum BlockSize { Hidden, Small, Medium, Large }

/// <summary>The device a view is drawn on.</summary>
public enum ViewPlatform { Studio, Phone, Web, Stage }
