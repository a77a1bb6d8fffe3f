/*
 * Checkbox wrapper whose Checked reads ae() and writes h(value) on the cao it was built with.
 */
namespace UnderRailWorks {
    /// <summary>
    /// Underrail's checkbox.
    /// </summary>
    public sealed class UiTickBox : UiElement {
        internal UiTickBox(cao box) : base(box) {
        }

        public bool Checked {
            get {
                return ((cao)Control).ae();
            }
            set {
                ((cao)Control).h(value);
            }
        }
    }
}
