/*
 * Holds a set of UI colours, with a ready-made day scheme, and paints them onto a control and
 * everything nested inside it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GenLib.UI
{
	//==============================================================
	public class ColorScheme
	{
		public static readonly ColorScheme Day = new ColorScheme
		{
			BackColor = Color.WhiteSmoke,
			ForeColor = Color.Black,
			Button = Color.Gainsboro,
			ButtonCheckedBackground = Color.LightSkyBlue
		};
		//--------------------------------------------------------------
		public Color BackColor { get; set; }
		public Color ForeColor { get; set; }
		public Color Button { get; set; }
		public Color ButtonCheckedBackground { get; set; }
		//--------------------------------------------------------------
		/// <summary>
		/// Colours the control and all its children; buttons take the button colour.
		/// </summary>
		public void ApplyTo(Control control)
		{
			// The ButtonBase check also catches check boxes and radio buttons, so they take the
			// Button colour as their background too.
			control.BackColor = control is ButtonBase ? Button : BackColor;
			control.ForeColor = ForeColor;
			foreach (Control child in control.Controls)
			{
				// The recursion reaches the children of every nested container, however deep.
				ApplyTo(child);
			}
		}
	}
}
