/*
 * Starts the Windows Forms message loop on the main window, with visual styles enabled.
 */
using System;
using System.Windows.Forms;

namespace Free_PDF_Annotation_Merger_for_eee_Note
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new FormApplication());
		}
	}
}
