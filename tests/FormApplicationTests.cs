/*
 * Tests the merge window end to end against real files in a fresh temporary folder. Each test
 * writes an input PDF with iTextSharp and, when needed, a notes folder of the layout the merge
 * reads. It then fills the window's private boxes through reflection, calls a button handler, and
 * pumps messages until the worker is done. A timer closes any dialog or message box on the way.
 * Afterwards the output is opened with PdfReader, and the console text and progress reports are
 * checked.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Free_PDF_Annotation_Merger_for_eee_Note.Tests
{
	// Drives the main window as the program does: boxes set, the merge button's handler called,
	// the message loop pumped until the worker has unlocked the controls again.
	public class FormApplicationTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own random folder and
		/// none sees another's files.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly List<int> progress = new List<int>();
		/// <summary>
		/// Counts only boxes whose title ends in "Exception"; the timer also clicks file dialogs,
		/// and those are not counted.
		/// </summary>
		private int messageBoxes = 0;

		public FormApplicationTests()
		{
			Directory.CreateDirectory(folder);
			// BackgroundWorker picks up the current context when it starts, so with this context
			// its ProgressChanged and RunWorkerCompleted events come back to this thread, and only
			// while messages are pumped.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		}

		public void Dispose()
		{
			// The delete is recursive, so it also removes the notes tree and any output the test
			// wrote.
			Directory.Delete(folder, true);
		}

		// The code splits paths on backslashes, as on Windows; MONO_IOMAP=all maps them back.
		private string WindowsPath(string name)
		{
			return Path.Combine(folder, name).Replace('/', '\\');
		}

		private static T Field<T>(FormApplication form, string name)
		{
			// Reads a private instance field; a wrong name makes GetField return null, and the
			// test then fails with a NullReferenceException.
			return (T)typeof(FormApplication).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
		}

		// Calls the button's Click handler, as the button does.
		private static void ClickButton(FormApplication form, string button)
		{
			// The handler is found by the name button + "_Click", and the button itself is passed
			// as the sender.
			typeof(FormApplication).GetMethod(button + "_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { Field<Button>(form, button), EventArgs.Empty });
		}

		private string WriteInput(int pages)
		{
			// Letter is 612 by 792 points, which the width and position checks below rely on.
			Document document = new Document(PageSize.Letter);
			PdfWriter.GetInstance(document, new FileStream(Path.Combine(folder, "book.pdf"), FileMode.Create));
			// Title, author and keywords are set here so the tests can check that the merge copies
			// them into its output.
			document.AddTitle("Book title");
			document.AddAuthor("Book author");
			document.AddKeywords("notes");
			document.Open();
			for (int i = 1; i <= pages; i++)
			{
				document.NewPage();
				document.Add(new Paragraph("Page " + i));
			}
			document.Close();
			// The file is written under its real path but handed back in backslash form, the form
			// the merge code splits.
			return WindowsPath("book.pdf");
		}

		// One handwritten note, stored for the first page, and the given comments.
		private void WriteNotes(string bookmark)
		{
			// The notes folder sits beside the input and is named after the input file,
			// "book.pdf".
			string notes = Path.Combine(folder, "asusebook", "private", "book.pdf_1");
			Directory.CreateDirectory(notes);
			// A blank 20 by 30 image is enough, because the tests check only the layer that holds
			// it.
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(20, 30))
			{
				bitmap.Save(Path.Combine(notes, "note0.png"), System.Drawing.Imaging.ImageFormat.Png);
			}
			// The remark list names note0.png, the image saved just above.
			File.WriteAllText(Path.Combine(notes, "remark"), "[\n  {\n    \"path\": \"note0.png\",\n    \"text\": \"0\"\n  }\n]\n");
			// The comments JSON is written exactly as given, so a test can feed text with
			// unescaped quotes or an empty list.
			File.WriteAllText(Path.Combine(notes, "bookmark"), bookmark);
		}

		// Presses OK in each dialog or message box that opens beside the form, as a person would: the
		// timer ticks inside the modal loop of a box on this thread, and reaches the worker's through Invoke.
		private System.Windows.Forms.Timer PressOk(Form form)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			// Ticks every 200 ms for as long as the timer lives, so a test must dispose it.
			timer.Interval = 200;
			timer.Tick += (sender, e) =>
			{
				foreach (Form open in Application.OpenForms)
				{
					// The test's own window is skipped, and only forms with an AcceptButton,
					// meaning dialogs and boxes, are pressed.
					if (open != form && open.AcceptButton != null)
					{
						if (open.Text.EndsWith("Exception"))
						{
							messageBoxes++;
						}
						// Invoke runs the click on the thread that owns the box, which may be the
						// worker's. Only one form is pressed per tick.
						open.Invoke(new MethodInvoker(open.AcceptButton.PerformClick));
						break;
					}
				}
			};
			timer.Start();
			return timer;
		}

		private FormApplication Merge(string input, string output, bool margins, bool remarks, bool bookmarks)
		{
			FormApplication form = new FormApplication();
			// Showing the form creates its handle, which Invoke and the worker's callbacks need.
			form.Show();
			Field<TextBox>(form, "textBoxPDF").Text = input;
			Field<TextBox>(form, "textBox_outputPDF").Text = output;
			Field<CheckBox>(form, "checkBox_addMargins").Checked = margins;
			Field<CheckBox>(form, "checkBox_remarks").Checked = remarks;
			Field<CheckBox>(form, "checkBox_bookmarks").Checked = bookmarks;
			// Records each reported percentage in order on this thread, for the sequence check in
			// the first test.
			Field<BackgroundWorker>(form, "backgroundWorkerMerge").ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);
			// The timer is started before the click because the handler or the worker may open a
			// box at once.
			System.Windows.Forms.Timer timer = PressOk(form);
			ClickButton(form, "button_merge");
			// The merge button must be locked straight after the click, which shows that the work
			// runs on the worker and not inside the handler.
			Assert.False(Field<Button>(form, "button_merge").Enabled);
			// Waits at most 60 seconds; the assertion below turns a run that never finishes into a
			// failure.
			DateTime end = DateTime.Now.AddSeconds(60);
			while (!Field<Button>(form, "button_merge").Enabled && DateTime.Now < end)
			{
				// DoEvents delivers the worker's progress and completion messages and the timer's
				// ticks.
				Application.DoEvents();
				Thread.Sleep(10);
			}
			timer.Dispose();
			Assert.True(Field<Button>(form, "button_merge").Enabled, "merge did not end");
			return form;
		}

		private static string OcgName(PdfObject ocg)
		{
			// Resolves the reference to an optional content group and returns its /Name string.
			return ((PdfDictionary)PdfReader.GetPdfObject(ocg)).GetAsString(PdfName.Name).ToString();
		}

		[Fact]
		public void Merge_writes_pages_metadata_comments_and_note_layers()
		{
			// One comment fits on page 2, and two are stored for page 3 far outside its 612 by 792
			// size, one on x and one on y.
			WriteNotes(
				"[\n  {\n    \"unit\": 1,\n    \"x\": 300,\n    \"y\": 400,\n    \"text\": \"say \"hi\" here\",\n    \"time\": \"2011\"\n  },\n" +
				"  {\n    \"unit\": 2,\n    \"x\": 5000,\n    \"y\": 400,\n    \"text\": \"far right\",\n    \"time\": \"2012\"\n  },\n" +
				"  {\n    \"unit\": 2,\n    \"x\": 300,\n    \"y\": 5000,\n    \"text\": \"far down\",\n    \"time\": \"2013\"\n  }\n]\n");
			FormApplication form = Merge(WriteInput(3), WindowsPath("out.pdf"), false, true, true);

			// The output is closed: nothing holds it open any more.
			File.Open(Path.Combine(folder, "out.pdf"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
			PdfReader reader = new PdfReader(Path.Combine(folder, "out.pdf"));
			Assert.Equal(3, reader.NumberOfPages);
			Assert.Equal("Book title", reader.Info["Title"]);
			Assert.Equal("Book author", reader.Info["Author"]);
			Assert.Equal("notes", reader.Info["Keywords"]);
			Assert.Equal(612f, reader.GetPageSize(1).Width);
			// Comments are stored zero-based: unit 1 is page 2.
			Assert.Null(reader.GetPageN(1).GetAsArray(PdfName.Annots));
			PdfArray annotations = reader.GetPageN(2).GetAsArray(PdfName.Annots);
			Assert.Equal(1, annotations.Size);
			PdfDictionary comment = (PdfDictionary)PdfReader.GetPdfObject(annotations[0]);
			Assert.Equal(PdfName.Text, comment.GetAsName(PdfName.Subtype));
			Assert.Equal("say \"hi\" here", comment.GetAsString(PdfName.Contents).ToString());
			// Comments off the page are moved 20 points inside its right and bottom edges.
			PdfArray corrected = reader.GetPageN(3).GetAsArray(PdfName.Annots);
			Assert.Equal(2, corrected.Size);
			// x 5000 lies beyond the 612-point width, so it becomes 612 - 20 = 592.
			Assert.Equal(592f, ((PdfDictionary)PdfReader.GetPdfObject(corrected[0])).GetAsArray(PdfName.Rect).GetAsNumber(0).FloatValue);
			// y 5000 lies off the page, and the rectangle's lower edge ends at 20 points.
			Assert.Equal(20f, ((PdfDictionary)PdfReader.GetPdfObject(corrected[1])).GetAsArray(PdfName.Rect).GetAsNumber(1).FloatValue);

			// One layer per page; the note image stored for page 0 is a child of page 1's layer.
			PdfArray order = reader.Catalog.GetAsDict(PdfName.Ocproperties).GetAsDict(PdfName.D).GetAsArray(PdfName.Order);
			// Four entries: page 1's layer, then the array of its children, then the layers of
			// pages 2 and 3.
			Assert.Equal(4, order.Size);
			Assert.Equal("Eee Note Annotation - Page 1", OcgName(order[0]));
			Assert.Equal("note0.png", OcgName(((PdfArray)PdfReader.GetPdfObject(order[1]))[0]));
			Assert.Equal("Eee Note Annotation - Page 2", OcgName(order[2]));
			Assert.Equal("Eee Note Annotation - Page 3", OcgName(order[3]));
			// BDC opens marked content for a layer, and only page 1 draws the note image.
			Assert.Contains("BDC", Encoding.ASCII.GetString(reader.GetPageContent(1)));
			Assert.DoesNotContain("BDC", Encoding.ASCII.GetString(reader.GetPageContent(2)));
			Assert.DoesNotContain("BDC", Encoding.ASCII.GetString(reader.GetPageContent(3)));
			reader.Close();

			// The exact sequence of reports for this three-page run; the bar must show the last
			// one.
			Assert.Equal(new[] { 10, 26, 53, 80, 100 }, progress);
			Assert.Equal(100, Field<ProgressBar>(form, "progressBarMerge").Value);
			string console = Field<TextBox>(form, "textBox_console").Text;
			// The console joins its lines with "\r\n".
			Assert.Contains("\r\nComment position corrected (was not on page)!\r\n", console);
			Assert.EndsWith("\r\nFinished process!", console);
			form.Dispose();
		}

		[Fact]
		public void Merge_with_margins_and_both_options_off_widens_pages_and_skips_notes()
		{
			// A single comment that fits on the page, so the only reason for no annotation is the
			// unchecked option.
			WriteNotes("[\n  {\n    \"unit\": 0,\n    \"x\": 300,\n    \"y\": 400,\n    \"text\": \"a\",\n    \"time\": \"2011\"\n  }\n]\n");
			FormApplication form = Merge(WriteInput(1), WindowsPath("out.pdf"), true, false, false);

			PdfReader reader = new PdfReader(Path.Combine(folder, "out.pdf"));
			// Margins widen the page by 15%: 612 * 1.15 = 703.8, compared to two decimals, while
			// the height stays 792.
			Assert.Equal(612f * 1.15f, reader.GetPageSize(1).Width, 2);
			Assert.Equal(792f, reader.GetPageSize(1).Height);
			Assert.Null(reader.GetPageN(1).GetAsArray(PdfName.Annots));
			Assert.Null(reader.Catalog.Get(PdfName.Ocproperties));
			reader.Close();
			string console = Field<TextBox>(form, "textBox_console").Text;
			Assert.Contains("\r\nSkipped handwritten annotations!", console);
			Assert.Contains("\r\nSkipped comments!", console);
			form.Dispose();
		}

		[Fact]
		public void Merge_into_missing_output_folder_shows_and_logs_the_IOException()
		{
			// An empty comment list, so the notes folder itself is valid and the error comes only
			// from the output path.
			WriteNotes("[]\n");
			// The "missing" subfolder is never created, so writing the output fails.
			FormApplication form = Merge(WriteInput(1), WindowsPath("missing\\out.pdf"), false, true, true);

			Assert.Equal(1, messageBoxes);
			// The log gives the file name in quotes, followed on the next line by the exception
			// message.
			Assert.Contains("\"out.pdf\"\r\nCould not find a part of the path", Field<TextBox>(form, "textBox_console").Text);
			form.Dispose();
		}

		[Fact]
		public void File_buttons_put_the_chosen_paths_into_the_boxes()
		{
			FormApplication form = new FormApplication();
			form.Show();
			Directory.CreateDirectory(Path.Combine(folder, "out"));
			Field<TextBox>(form, "textBoxPDF").Text = WriteInput(1);
			Field<TextBox>(form, "textBox_outputPDF").Text = WindowsPath("out\\old.pdf");
			// Each "..." opens a modal file dialog.
			System.Windows.Forms.Timer timer = PressOk(form);

			ClickButton(form, "button_ChoosePDF");
			// With OK pressed, the input box holds the input file's path as the dialog returns it.
			Assert.Equal(Path.Combine(folder, "book.pdf"), Field<TextBox>(form, "textBoxPDF").Text);
			// Mono's dialog answers with a Unix path; the code splits paths on backslashes.
			Field<TextBox>(form, "textBoxPDF").Text = WindowsPath("book.pdf");
			ClickButton(form, "button_outputPDF");
			// The new output name is the input's base name plus "_merged.pdf", placed in the
			// folder of the previous output.
			Assert.Equal(Path.Combine(folder, "out", "book_merged.pdf"), Field<TextBox>(form, "textBox_outputPDF").Text);
			// A bare output name has no folder to keep: the new name stands alone.
			Field<TextBox>(form, "textBox_outputPDF").Text = "old.pdf";
			ClickButton(form, "button_outputPDF");
			Assert.Equal("book_merged.pdf", Path.GetFileName(Field<TextBox>(form, "textBox_outputPDF").Text));
			timer.Dispose();
			form.Dispose();
		}

		[Fact]
		public void Merge_without_notes_folder_shows_the_error_and_unlocks_the_controls()
		{
			// No notes are written here, so the merge fails on the absent folder before any output
			// is written.
			FormApplication form = Merge(WriteInput(1), WindowsPath("out.pdf"), false, true, true);

			Assert.False(File.Exists(Path.Combine(folder, "out.pdf")));
			Assert.Equal(1, messageBoxes);
			Assert.Contains("Start process!\r\nCould not find a part of the path", Field<TextBox>(form, "textBox_console").Text);
			// Boxes and check boxes are enabled again after the failure, just like the merge
			// button.
			Assert.True(Field<TextBox>(form, "textBoxPDF").Enabled);
			Assert.True(Field<CheckBox>(form, "checkBox_remarks").Enabled);
			form.Dispose();
		}

		[Fact]
		public void Merge_saves_paths_and_options_for_the_next_start()
		{
			// Neither file named here is ever created; only the saved values are checked.
			Merge(WindowsPath("saved.pdf"), WindowsPath("saved_out.pdf"), true, false, true).Dispose();
			// Read the settings back from the user's file, as a new start would.
			Type settings = typeof(FormApplication).Assembly.GetType("Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings");
			object defaultSettings = settings.GetProperty("Default").GetValue(null);
			// Reload drops the values held in memory and reads the stored ones again, just as a
			// new start would.
			settings.GetMethod("Reload").Invoke(defaultSettings, null);

			// The constructor alone fills the boxes from the settings, without the form being
			// shown.
			FormApplication form = new FormApplication();
			Assert.Equal(WindowsPath("saved.pdf"), Field<TextBox>(form, "textBoxPDF").Text);
			Assert.Equal(WindowsPath("saved_out.pdf"), Field<TextBox>(form, "textBox_outputPDF").Text);
			Assert.True(Field<CheckBox>(form, "checkBox_addMargins").Checked);
			Assert.False(Field<CheckBox>(form, "checkBox_remarks").Checked);
			Assert.True(Field<CheckBox>(form, "checkBox_bookmarks").Checked);
			form.Dispose();
		}
	}
}
