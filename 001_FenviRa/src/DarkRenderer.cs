/*
 * Gives ToolStrip menus a renderer that replaces the professional colour table's drop-down
 * background, selected-item fill and borders with theme colours, with rounded edges turned off.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FenviRa
{
    internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        internal DarkMenuRenderer():base(new DarkMenuColors()) { RoundedEdges=false; }
    }

    internal sealed class DarkMenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get {return Theme.Panel;} }
        public override Color MenuItemSelected { get {return Color.FromArgb(36,55,74);} }
        public override Color MenuItemBorder { get {return Color.FromArgb(72,104,130);} }
        public override Color MenuBorder { get {return Theme.Line;} }
    }
}
