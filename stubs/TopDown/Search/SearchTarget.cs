// Stand-in for the outside library TopDown, written from its callers in src/.

namespace TopDown
{
    /// <summary>
    /// What a search ran against: the name shown and a custom text (the warehouse's internal name).
    /// </summary>
    public class SearchTarget
    {
        public string Name { get; set; }

        public string CustomText { get; set; }
    }
}
