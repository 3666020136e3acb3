/*
 * Supplies the dark-mode palette for menus, tool strips and status strips by overriding
 * ProfessionalColorTable properties. Each property returns one of five fixed colours. Every
 * gradient has the same colour at its begin, middle and end, so bars, menu items and buttons paint
 * as flat surfaces.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Dornelia
{
    /// <summary>Farben der Menüs und Leisten im dunklen Modus.</summary>
    internal class DarkColors : ProfessionalColorTable
    {
        /// <summary>
        /// Back fills the strips. Menu fills drop-downs and the image margin. Hover marks selected
        /// items, Press marks pressed buttons, and Line is used for borders, checked states and
        /// dark separators.
        /// </summary>
        static readonly Color Back = Color.FromArgb(43, 43, 43), Menu = Color.FromArgb(38, 38, 40),
            Hover = Color.FromArgb(62, 62, 66), Press = Color.FromArgb(0, 90, 158), Line = Color.FromArgb(70, 70, 74);

        /// <summary>
        /// Begin and end are the same colour, so the menu bar, tool strips and status strip draw as
        /// one flat Back surface with no visible gradient.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return Back; } }
        public override Color MenuStripGradientEnd { get { return Back; } }
        public override Color ToolStripGradientBegin { get { return Back; } }
        public override Color ToolStripGradientMiddle { get { return Back; } }
        public override Color ToolStripGradientEnd { get { return Back; } }
        public override Color ToolStripBorder { get { return Back; } }
        public override Color StatusStripGradientBegin { get { return Back; } }
        public override Color StatusStripGradientEnd { get { return Back; } }
        public override Color ToolStripDropDownBackground { get { return Menu; } }
        public override Color ImageMarginGradientBegin { get { return Menu; } }
        public override Color ImageMarginGradientMiddle { get { return Menu; } }
        public override Color ImageMarginGradientEnd { get { return Menu; } }
        public override Color MenuBorder { get { return Line; } }
        /// <summary>
        /// The border of a selected item uses Hover, the same colour as its fill, so a highlighted
        /// item shows no separate outline.
        /// </summary>
        public override Color MenuItemBorder { get { return Hover; } }
        public override Color MenuItemSelected { get { return Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return Hover; } }
        /// <summary>
        /// A pressed top-level menu item uses Menu, so while its drop-down is open the item blends
        /// into the drop-down background.
        /// </summary>
        public override Color MenuItemPressedGradientBegin { get { return Menu; } }
        public override Color MenuItemPressedGradientMiddle { get { return Menu; } }
        public override Color MenuItemPressedGradientEnd { get { return Menu; } }
        public override Color ButtonSelectedHighlight { get { return Hover; } }
        public override Color ButtonSelectedGradientBegin { get { return Hover; } }
        public override Color ButtonSelectedGradientMiddle { get { return Hover; } }
        public override Color ButtonSelectedGradientEnd { get { return Hover; } }
        public override Color ButtonSelectedBorder { get { return Hover; } }
        public override Color ButtonPressedGradientBegin { get { return Press; } }
        public override Color ButtonPressedGradientMiddle { get { return Press; } }
        public override Color ButtonPressedGradientEnd { get { return Press; } }
        /// <summary>
        /// Checked buttons and check backgrounds use Line, which is lighter than Hover (70 against
        /// 62 per channel), so a checked button can be told apart from a hovered one.
        /// </summary>
        public override Color ButtonCheckedGradientBegin { get { return Line; } }
        public override Color ButtonCheckedGradientMiddle { get { return Line; } }
        public override Color ButtonCheckedGradientEnd { get { return Line; } }
        public override Color CheckBackground { get { return Line; } }
        public override Color CheckSelectedBackground { get { return Hover; } }
        /// <summary>
        /// Separators and grips pair Line for the dark stroke with Back for the light one, so the
        /// light half disappears into the bar.
        /// </summary>
        public override Color SeparatorDark { get { return Line; } }
        public override Color SeparatorLight { get { return Back; } }
        public override Color GripDark { get { return Line; } }
        public override Color GripLight { get { return Back; } }
    }
}
