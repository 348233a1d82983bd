// Stand-in of the game's UI sound names, written from the plug-in's calls (UISoundPlayer.PlayUISound).
// The plug-in also passes plain numbers, as (UISounds)4; those play as the game's own numbers would.
public enum UISounds
{
    buttonClick,
    itemDrop,
    sell,
    rudderOn
}
