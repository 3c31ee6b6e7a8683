namespace SolviTra.Avalonia.VisualTree.Common
{
    /// <summary>
    /// What the user may do with a node through the <see cref="ControlInteractor"/>. An entry
    /// registered for the node itself with <see cref="CanEditable"/> cleared locks the node; the
    /// other flags come from the per-type default when the map uses defaults.
    /// </summary>
    public class ControlProperty
    {
        public bool Selectable { get; set; }
        public bool CanTranslation { get; set; }
        public bool CanRotation { get; set; }
        public bool CanResizing { get; set; }
        public bool CanPolylineChanging { get; set; }
        public bool CanEditable { get; set; }
        /// <summary>Moves keep the node's bound inside its parent's bound.</summary>
        public bool IsRestrictedByParentBound { get; set; }
    }
}
