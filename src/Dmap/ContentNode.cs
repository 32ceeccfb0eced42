namespace Dmap
{
    /// <summary>
    /// One node of a parsed DMAP reply: its name and its value (child nodes for a container).
    /// </summary>
    public class ContentNode
    {
        public ContentNode(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        /// <summary>
        /// Finds the first node of that name, this node included, searching the children depth
        /// first; null when there is none.
        /// </summary>
        public ContentNode GetChild(string name)
        {
            if (Name == name)
            {
                return this;
            }
            ContentNode[] children = Value as ContentNode[];
            if (children != null)
            {
                foreach (ContentNode child in children)
                {
                    ContentNode found = child.GetChild(name);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
    }
}
