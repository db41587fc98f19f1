// Stand-in for the game's AllItemsList: the item list asset; an item's place in it is its id in the save file.
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}
