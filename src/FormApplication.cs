/*
 * Builds a single-window tool that copies an input PDF page by page into a new output PDF and adds
 * notes kept in a folder beside the input. Clicking merge disables the controls, saves the
 * settings and starts a background worker. The worker finds the first folder under
 * "asusebook\private" whose name starts with the PDF's file name, parses its "remark" and
 * "bookmark" files and writes the pages. Comments become text annotations, and handwritten notes
 * become images on layers; the pages can optionally be widened by 15%. Progress and log lines
 * travel back to the UI thread, and the completion handler shows any error and re-enables the
 * controls.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Permissions;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;


namespace Free_PDF_Annotation_Merger_for_eee_Note
{
	//##############################################################################################
	//														
	//		FormApplication - das Hauptformular					
	//													
	//##############################################################################################

	public class FormApplication : System.Windows.Forms.Form
	{
		//öffentlliche Methoden -----------------------------------------------------------------

		public FormApplication()
		{
			// InitializeComponent must run first, because LoadProperties writes into the controls
			// it creates.
			InitializeComponent();
			LoadProperties();
		}

		//nicht öffentliche Methoden -------------------------------------------------------------

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBoxPDF;
		private System.Windows.Forms.OpenFileDialog openFileDialogPDF;
		private System.Windows.Forms.Button button_ChoosePDF;
		private System.Windows.Forms.Button button_merge;
		/// <summary>
		/// The worker's DoWork, ProgressChanged and RunWorkerCompleted handlers are wired in
		/// InitializeComponent.
		/// </summary>
		private System.ComponentModel.BackgroundWorker backgroundWorkerMerge;
		private System.Windows.Forms.ProgressBar progressBarMerge;
		private System.Windows.Forms.CheckBox checkBox_addMargins;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox_outputPDF;
		private System.Windows.Forms.Button button_outputPDF;
		private System.Windows.Forms.OpenFileDialog openFileDialogOutputPDF;
		private System.Windows.Forms.CheckBox checkBox_remarks;
		private System.Windows.Forms.CheckBox checkBox_bookmarks;
		private System.Windows.Forms.GroupBox groupBox_Options;
		/// <summary>
		/// Read-only log that only grows through SetConsoleText during a run and is cleared when a
		/// new merge starts.
		/// </summary>
		private System.Windows.Forms.TextBox textBox_console;
		
		private void button_ChoosePDF_Click(object sender, EventArgs e)
		{
			// Seeds the dialog with the current path, so it opens at the last chosen file.
			openFileDialogPDF.FileName = textBoxPDF.Text;
			// The result is ignored; the path is copied only in the FileOk handler, so cancelling
			// leaves the text box unchanged.
			openFileDialogPDF.ShowDialog();
		}
		private void openFileDialogPDF_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			textBoxPDF.Text = openFileDialogPDF.FileName;
		}

		private void button_merge_Click(object sender, EventArgs e)
		{
			// The controls stay disabled until RunWorkerCompleted calls EnableButtons, so options
			// cannot change mid-run and the worker cannot be started while busy.
			DisableButtons();
			// Settings are stored before the run, so they persist even if the merge fails.
			SaveProperties();
			progressBarMerge.Value = 0;
			textBox_console.Text = "";
			SetConsoleText("Start process!");
			// Returns at once; DoWork runs on a pool thread.
			backgroundWorkerMerge.RunWorkerAsync();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support 
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.textBoxPDF = new System.Windows.Forms.TextBox();
			this.openFileDialogPDF = new System.Windows.Forms.OpenFileDialog();
			this.button_ChoosePDF = new System.Windows.Forms.Button();
			this.button_merge = new System.Windows.Forms.Button();
			this.backgroundWorkerMerge = new System.ComponentModel.BackgroundWorker();
			this.progressBarMerge = new System.Windows.Forms.ProgressBar();
			this.checkBox_addMargins = new System.Windows.Forms.CheckBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox_outputPDF = new System.Windows.Forms.TextBox();
			this.button_outputPDF = new System.Windows.Forms.Button();
			this.openFileDialogOutputPDF = new System.Windows.Forms.OpenFileDialog();
			this.checkBox_remarks = new System.Windows.Forms.CheckBox();
			this.checkBox_bookmarks = new System.Windows.Forms.CheckBox();
			this.groupBox_Options = new System.Windows.Forms.GroupBox();
			this.textBox_console = new System.Windows.Forms.TextBox();
			this.groupBox_Options.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(15, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(57, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "PDF input:";
			// 
			// textBoxPDF
			// 
			this.textBoxPDF.Location = new System.Drawing.Point(86, 17);
			this.textBoxPDF.Name = "textBoxPDF";
			this.textBoxPDF.Size = new System.Drawing.Size(350, 20);
			this.textBoxPDF.TabIndex = 1;
			// 
			// openFileDialogPDF
			// 
			this.openFileDialogPDF.FileName = "openFileDialogPDF";
			this.openFileDialogPDF.Title = "Select PDF for Merge";
			this.openFileDialogPDF.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialogPDF_FileOk);
			// 
			// button_ChoosePDF
			// 
			this.button_ChoosePDF.Location = new System.Drawing.Point(461, 15);
			this.button_ChoosePDF.Name = "button_ChoosePDF";
			this.button_ChoosePDF.Size = new System.Drawing.Size(75, 23);
			this.button_ChoosePDF.TabIndex = 2;
			this.button_ChoosePDF.Text = "...";
			this.button_ChoosePDF.UseVisualStyleBackColor = true;
			this.button_ChoosePDF.Click += new System.EventHandler(this.button_ChoosePDF_Click);
			// 
			// button_merge
			// 
			this.button_merge.Location = new System.Drawing.Point(182, 144);
			this.button_merge.Name = "button_merge";
			this.button_merge.Size = new System.Drawing.Size(193, 23);
			this.button_merge.TabIndex = 3;
			this.button_merge.Text = "Merge Annotations with PDF";
			this.button_merge.UseVisualStyleBackColor = true;
			this.button_merge.Click += new System.EventHandler(this.button_merge_Click);
			// 
			// backgroundWorkerMerge
			// 
			this.backgroundWorkerMerge.WorkerReportsProgress = true;
			this.backgroundWorkerMerge.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerMerge_DoWork);
			this.backgroundWorkerMerge.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerMerge_RunWorkerCompleted);
			this.backgroundWorkerMerge.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerMerge_ProgressChanged);
			// 
			// progressBarMerge
			// 
			this.progressBarMerge.Location = new System.Drawing.Point(21, 173);
			this.progressBarMerge.Name = "progressBarMerge";
			this.progressBarMerge.Size = new System.Drawing.Size(515, 23);
			this.progressBarMerge.TabIndex = 4;
			// 
			// checkBox_addMargins
			// 
			this.checkBox_addMargins.AutoSize = true;
			this.checkBox_addMargins.Location = new System.Drawing.Point(9, 26);
			this.checkBox_addMargins.Name = "checkBox_addMargins";
			this.checkBox_addMargins.Size = new System.Drawing.Size(136, 17);
			this.checkBox_addMargins.TabIndex = 5;
			this.checkBox_addMargins.Text = "add annotation margins";
			this.checkBox_addMargins.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(15, 51);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(64, 13);
			this.label2.TabIndex = 6;
			this.label2.Text = "PDF output:";
			// 
			// textBox_outputPDF
			// 
			this.textBox_outputPDF.Location = new System.Drawing.Point(86, 48);
			this.textBox_outputPDF.Name = "textBox_outputPDF";
			this.textBox_outputPDF.Size = new System.Drawing.Size(350, 20);
			this.textBox_outputPDF.TabIndex = 7;
			// 
			// button_outputPDF
			// 
			this.button_outputPDF.Location = new System.Drawing.Point(461, 46);
			this.button_outputPDF.Name = "button_outputPDF";
			this.button_outputPDF.Size = new System.Drawing.Size(75, 23);
			this.button_outputPDF.TabIndex = 8;
			this.button_outputPDF.Text = "...";
			this.button_outputPDF.UseVisualStyleBackColor = true;
			this.button_outputPDF.Click += new System.EventHandler(this.button_outputPDF_Click);
			// 
			// openFileDialogOutputPDF
			// 
			this.openFileDialogOutputPDF.CheckFileExists = false;
			this.openFileDialogOutputPDF.FileName = "openFileDialogOutputPDF";
			this.openFileDialogOutputPDF.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialogOutputPDF_FileOk);
			// 
			// checkBox_remarks
			// 
			this.checkBox_remarks.AutoSize = true;
			this.checkBox_remarks.Location = new System.Drawing.Point(187, 26);
			this.checkBox_remarks.Name = "checkBox_remarks";
			this.checkBox_remarks.Size = new System.Drawing.Size(176, 17);
			this.checkBox_remarks.TabIndex = 9;
			this.checkBox_remarks.Text = "include handwritten annotations";
			this.checkBox_remarks.UseVisualStyleBackColor = true;
			// 
			// checkBox_bookmarks
			// 
			this.checkBox_bookmarks.AutoSize = true;
			this.checkBox_bookmarks.Location = new System.Drawing.Point(413, 26);
			this.checkBox_bookmarks.Name = "checkBox_bookmarks";
			this.checkBox_bookmarks.Size = new System.Drawing.Size(111, 17);
			this.checkBox_bookmarks.TabIndex = 10;
			this.checkBox_bookmarks.Text = "include comments";
			this.checkBox_bookmarks.UseVisualStyleBackColor = true;
			// 
			// groupBox_Options
			// 
			this.groupBox_Options.Controls.Add(this.checkBox_addMargins);
			this.groupBox_Options.Controls.Add(this.checkBox_bookmarks);
			this.groupBox_Options.Controls.Add(this.checkBox_remarks);
			this.groupBox_Options.Location = new System.Drawing.Point(12, 75);
			this.groupBox_Options.Name = "groupBox_Options";
			this.groupBox_Options.Size = new System.Drawing.Size(535, 54);
			this.groupBox_Options.TabIndex = 11;
			this.groupBox_Options.TabStop = false;
			this.groupBox_Options.Text = "Options";
			// 
			// textBox_console
			// 
			this.textBox_console.Location = new System.Drawing.Point(12, 213);
			this.textBox_console.Multiline = true;
			this.textBox_console.Name = "textBox_console";
			this.textBox_console.ReadOnly = true;
			this.textBox_console.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox_console.Size = new System.Drawing.Size(535, 159);
			this.textBox_console.TabIndex = 12;
			// 
			// FormApplication
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(562, 384);
			this.Controls.Add(this.textBox_console);
			this.Controls.Add(this.groupBox_Options);
			this.Controls.Add(this.button_outputPDF);
			this.Controls.Add(this.textBox_outputPDF);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.progressBarMerge);
			this.Controls.Add(this.button_merge);
			this.Controls.Add(this.button_ChoosePDF);
			this.Controls.Add(this.textBoxPDF);
			this.Controls.Add(this.label1);
			this.Name = "FormApplication";
			this.Text = "Free PDF Annotation Merger for Eee Note (by SelbeLor)";
			this.groupBox_Options.ResumeLayout(false);
			this.groupBox_Options.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		
		//--------------------------------------------------------------------------------------------------------
		
		private void backgroundWorkerMerge_DoWork(object sender, DoWorkEventArgs e)
		{
			//Variabeln für Einstellungen
			bool addMargins = checkBox_addMargins.Checked;
			
			//Ordnerpfade erstellen
			int fromLastSlash = textBoxPDF.Text.LastIndexOf("\\");
			// For "C:\books\a.pdf", fromLastSlash is 8, so the notes root is
			// "C:\books\asusebook\private" and pdfFileName is "a.pdf".
			string pathToAsusDirectory = textBoxPDF.Text.Substring(0,fromLastSlash+1) + "asusebook\\private";
			string pdfFileName = textBoxPDF.Text.Substring(fromLastSlash+1,textBoxPDF.Text.Length-(fromLastSlash+1));

			//Alle Unterordner des Asus Private Ordners durchsuchen
			string[] Dirs = Directory.GetDirectories(pathToAsusDirectory, pdfFileName + "*");
			
			// reading remark and bookmark file paths
			string outputPDFpath = textBox_outputPDF.Text;
			// The output name is used only in a log message and stays empty when the path has no
			// ".pdf".
			string outputPDFname = "";
			int lastSlash;
			if (outputPDFpath.Contains(".pdf"))
			{
				lastSlash = outputPDFpath.LastIndexOf("\\");
				outputPDFname = outputPDFpath.Substring(lastSlash+1,outputPDFpath.Length-(lastSlash+1));
			}

			// Only the first matching folder is read. If none matches, Dirs[0] throws here,
			// outside the try, and the worker ends with that error, which the completion handler
			// shows.
			string remarks = Dirs[0] + "\\remark";
			string bookmarks = Dirs[0] + "\\bookmark";

			Boolean remarkFileExists = false;
			Boolean bookmarkFileExists = false;

			// A missing file only means that kind of note is skipped later; each kind is also
			// gated by its checkbox.
			if (System.IO.File.Exists(remarks))
			{
				remarkFileExists = true;
			}
			if (System.IO.File.Exists(bookmarks))
			{
				bookmarkFileExists = true;
			}

			// Only IOException is caught. Parse errors or PDF errors escape DoWork, and the worker
			// then ends with the error set on its completion arguments, which are shown there.
			// The library does not close the output stream, so it is closed here in every case.
			FileStream outputStream = null;
			try
			{
				//PDF einlesen
				SetConsoleText("\r\n" + "Reading source PDF... \"" + pdfFileName + "\"");
				PdfReader pdfReader = new PdfReader(textBoxPDF.Text);

				//neue PDF erstellen
				SetConsoleText("\r\n" + "Creating target PDF... \"" + outputPDFname + "\"");
				Rectangle pdfPageSize = null;
				if (addMargins)
				{
					// Page 1's size sets the size of every output page.
					pdfPageSize = pdfReader.GetPageSizeWithRotation(1);
					// Moves only the right edge, by 15% of the width: a page 600 points wide
					// becomes 690 wide.
					pdfPageSize.Right = pdfPageSize.Left + pdfPageSize.Width * 1.15f;
				}
				else
				{
					pdfPageSize = pdfReader.GetPageSizeWithRotation(1);
				}
				Document pdfDocument = new Document(pdfPageSize);
				// FileMode.Create overwrites an existing file at this path.
				outputStream = new FileStream(outputPDFpath, FileMode.Create);
				PdfWriter pdfWriter = PdfWriter.GetInstance(pdfDocument, outputStream);

				// Metadaten überschreiben
				SetConsoleText("\r\n" + "Copy metatdata...");
				IDictionary<string, string> info = pdfReader.Info;
				pdfWriter.PdfVersion = pdfReader.PdfVersion;
				string title = "";
				// When a key is missing, TryGetValue sets the variable to null, replacing its
				// empty initial value.
				info.TryGetValue("Title", out title);
				pdfDocument.AddTitle(title); // Title
				string author = "";
				info.TryGetValue("Author", out author);
				pdfDocument.AddAuthor(author); // Author
				string keywords = "";
				info.TryGetValue("Keywords", out keywords);
				pdfDocument.AddKeywords(keywords); // Keywords

				//PDF Dokument öffnen
				pdfDocument.Open();
				
				// Listen aus den Notizdaten erstellen
				List<string> remarkPaths = new List<string>();
				// remarkPaths and remarkPages are paired by index, so "path" and "text" lines must
				// appear in matching order.
				List<string> remarkPages = new List<string>();

				//Remarks lesen
				if (remarkFileExists && checkBox_remarks.Checked)
				{
					SetConsoleText("\r\n" + "Processing handwritten annotations...");
					using (StreamReader remarkReader = new System.IO.StreamReader(remarks))
					{
						while (!remarkReader.EndOfStream)
						{
							string lineText = remarkReader.ReadLine();
							// "path" is tested first, so a line containing both words counts as a
							// path. For a line such as "path": "img1.png", Split('"') yields "",
							// "path", ": ", "img1.png", "", so index 3 is the value.
							if (lineText.Contains("path"))
							{
								remarkPaths.Add(lineText.Split('"')[3]);
							}
							else if (lineText.Contains("text"))
							{
								remarkPages.Add(lineText.Split('"')[3]);
							}
						}
					}
				}
				else
				{
					SetConsoleText("\r\n" + "Skipped handwritten annotations!");
				}

				// Bookmarks lesen
				List<string> bookmarkTexts = new List<string>();
				// These five lists are paired by index; each comment needs one entry in every
				// list.
				List<string> bookmarkPages = new List<string>();
				List<string> bookmarkX = new List<string>();
				List<string> bookmarkY = new List<string>();
				List<string> bookmarkTimes = new List<string>();
				if (bookmarkFileExists && checkBox_bookmarks.Checked)
				{
					SetConsoleText("\r\n" + "Processing comments...");
					using (StreamReader bookmarkReader = new System.IO.StreamReader(bookmarks))
					{
						while (!bookmarkReader.EndOfStream)
						{
							string lineText = bookmarkReader.ReadLine();
							// The key is matched with its quotes. Split(':')[1] takes the text
							// after the first colon and drops spaces and commas, so "unit": 2,
							// becomes "2".
							if (lineText.Contains(@"""unit"""))
							{
								bookmarkPages.Add(lineText.Split(':')[1].Replace(" ","").Replace(",",""));
							}
							else if (lineText.Contains(@"""x"""))
							{
								bookmarkX.Add(lineText.Split(':')[1].Replace(" ","").Replace(",",""));
							}
							else if (lineText.Contains(@"""y"""))
							{
								bookmarkY.Add(lineText.Split(':')[1].Replace(" ","").Replace(",",""));
							}
							else if (lineText.Contains(@"""text"""))
							{
								string text_extended = "";
								string[] splittedLine = lineText.Split('"');
								// Rejoins the pieces between the outer quotes so embedded quotes
								// survive. For "text": "say "hi" now", the seven pieces give say
								// "hi" from the loop, and piece 5 adds " now".
								for (int i = 3; i < splittedLine.Length-2; i++)
								{
									text_extended += splittedLine[i] + "\"";
								}
								text_extended += splittedLine[splittedLine.Length-2];
								bookmarkTexts.Add(text_extended);
							}
							else if (lineText.Contains(@"""time"""))
							{
								// Only spaces are removed here; the value becomes the annotation
								// title.
								bookmarkTimes.Add(lineText.Split(':')[1].Replace(" ",""));
							}
						}
					}
				}
				else
				{
					SetConsoleText("\r\n" + "Skipped comments!");
				}


				//Größen definieren
				float width = pdfDocument.PageSize.Width;
				// These come from the document's page size, so they include the 15% widening when
				// margins are on.
				float height = pdfDocument.PageSize.Height;
				// Matches the 1.15 widening applied to the page size above.
				float factorWidth = 1.15f;
				float factorHeight = 1.0f;

				//Fortschritt setzen
				backgroundWorkerMerge.ReportProgress(10);

				// merging process
				SetConsoleText("\r\n" + "Start merging...");
				// Page numbers in the reader start at 1.
				for (int i = 1; i <= pdfReader.NumberOfPages; i++)
				{
					// Multiplied before dividing, so the last page reports 80 for any page count.
					int progressValue = 80 * i / pdfReader.NumberOfPages;
					backgroundWorkerMerge.ReportProgress(progressValue);
										
					//neue Seite hinzufügen
					pdfDocument.NewPage();
					
					//PDF Seite hinzufügen
					PdfImportedPage imp = pdfWriter.GetImportedPage(pdfReader, i);

					//auf die PDF dieser Seite schreiben
					PdfContentByte cb = pdfWriter.DirectContent;

					//PDF Seite einfügen
					if (addMargins)
					{
						// Centres the original page in the widened one: 600 × 0.075 = 45 points of
						// margin on each side of a 690-point page. Page 1's width is used for
						// every page.
						cb.AddTemplate(imp, pdfReader.GetPageSize(1).Width * ((factorWidth - 1) / 2), 0);
					}
					else
					{
						cb.AddTemplate(imp, 0, 0);
					}

					// hinzu fügen der Kommentare
					if (bookmarkFileExists && checkBox_bookmarks.Checked)
					{
						for (int j = 0; j < bookmarkPages.Count; j++)
						{
							// Stored page numbers start at 0, hence the +1. Every comment is
							// checked again for every page.
							if (int.Parse(bookmarkPages[j]) + 1 == imp.PageNumber)
							{

								float _y = 0;
								float _x = 0;

								float offset_x = -35.0f;
								float offset_y = -10.0f;

								// Note coordinates have the fixed offsets added and are then
								// scaled from a 708 by 858 grid to the page size.
								float pointPage_width = 708.0f;
								float pointPage_height = 858.0f;
								if (addMargins)
								{
									// PDF y grows upward, so the scaled y is subtracted from the
									// page height: with height 858 and y 100, the result is 858 −
									// 90 = 768.
									_y = pdfReader.GetPageSize(i).Height - ((float.Parse(bookmarkY[j]) + offset_y) * (height / pointPage_height));
									// With a 690-wide page and x 100: (100 − 35) × 690/708 ≈ 63.3.
									_x = (int.Parse(bookmarkX[j]) + offset_x) * (width / pointPage_width);
									// Positions past the right edge are pulled back to 20 points
									// inside the page. A negative Y is placed 20 points above the
									// page bottom.
									if (_x >= width)
									{
										_x = width-20;
										SetConsoleText("\r\n" + "Comment position corrected (was not on page)!");
									}
									if (_y < 0)
									{
										_y = 20.0f;
										SetConsoleText("\r\n" + "Comment position corrected (was not on page)!");
									}
								}
								else
								{
									// factorHeight is 1, so the vertical shift is zero here.
									_y = pdfReader.GetPageSize(i).Height - ((int.Parse(bookmarkY[j]) - ((factorHeight - 1) / 2) * pointPage_height + offset_y) * (height / pointPage_height));
									// x is shifted left by 0.075 × 708 = 53.1 grid units and
									// scaled to the 15% wider area that the images fill. With
									// width 600 and x 100: (100 − 53.1 − 35) × 690/708 ≈ 11.6.
									_x = (int.Parse(bookmarkX[j]) - ((factorWidth - 1) / 2) * pointPage_width + offset_x) * (width * factorWidth / pointPage_width);
									if (_x >= width)
									{
										_x = width-20;
										SetConsoleText("\r\n" + "Comment position corrected (was not on page)!");
									}
									if (_y < 0)
									{
										_y = 20.0f;
										SetConsoleText("\r\n" + "Comment position corrected (was not on page)!");
									}
								}
								// create new annotation
								PdfAnnotation newAnnotation = PdfAnnotation.CreateText(pdfWriter, new Rectangle(_x, _y, _x, _y), bookmarkTimes[j], bookmarkTexts[j], false, "Comment");
								// add annotation to new page
								pdfWriter.AddAnnotation(newAnnotation);
							}
						}
					}

					// Hinzufügen der handschriftlichen Notizen
					if (remarkFileExists && checkBox_remarks.Checked)
					{
						//Annotation layer for pdf
						PdfLayerMembership layerMember = new PdfLayerMembership(pdfWriter);
						// Each page gets its own root layer named with its page number.
						PdfLayer annotationRootLayer = new PdfLayer("Eee Note Annotation - Page " + i, pdfWriter);
						//Alle Notizen der Seite einfügen
						for (int j = 0; j < remarkPaths.Count; j++)
						{
							//add parent root layer
							layerMember.AddMember(annotationRootLayer);
							// Remark page numbers are stored zero-based like those of the comments,
							// so one is added to match the one-based page number i.
							if (int.Parse(remarkPages[j]) + 1 == i)
							{
								// Layer with image
								PdfLayer imgLayer = new PdfLayer(remarkPaths[j], pdfWriter);
								// Each image gets a child layer named after its file, so viewers
								// can switch single notes on and off.
								annotationRootLayer.AddChild(imgLayer);
								//add member layer
								layerMember.AddMember(imgLayer);
								
								//pdf layer
								cb.BeginLayer(imgLayer);

								//Bild laden und einfügen
								iTextSharp.text.Image img = iTextSharp.text.Image.GetInstance(Dirs[0] + "\\" + remarkPaths[j]);
								//Bilddaten setzen
								if (addMargins)
								{
									// With margins, the image is stretched over the whole widened
									// page.
									img.SetAbsolutePosition(0, 0);
									img.ScaleAbsolute(width, height);
								}
								else
								{
									// Without margins, the image is drawn 15% wider and shifted
									// left by 7.5%, so it stays centred and overhangs both edges:
									// with width 600, x is −45 and the image is 690 wide.
									img.SetAbsolutePosition(0 - ((factorWidth - 1) / 2 * width), 0 - ((factorHeight - 1) / 2 * height));
									img.ScaleAbsolute(width * factorWidth, height * factorHeight);
								}
								//Bild einfügen
								cb.AddImage(img);
								//close layer
								cb.EndLayer();
							}
						}
					}
				}

				SetConsoleText("\r\n" + "Finished process!");

				//PDF Schreiben schließen
				pdfDocument.Close();

				//Fortschritt setzen
				backgroundWorkerMerge.ReportProgress(100);

			}
			catch (IOException ex)
			{
				// Because the exception is caught here, the worker still completes without an
				// error, and the completion handler shows nothing more.
				MessageBox.Show(ex.Message, "IOException", MessageBoxButtons.OK, MessageBoxIcon.Error);
				SetConsoleText("\r\n" + ex.Message);
			}
			finally
			{
				if (outputStream != null)
				{
					outputStream.Close();
				}
			}
		}
		
		
		
		private void button_outputPDF_Click(object sender, EventArgs e)
		{
			// A name is suggested only when the input contains ".pdf". For input "C:\books\a.pdf"
			// and output "D:\out\x.pdf", the suggestion is "D:\out\a_merged.pdf".
			if (textBoxPDF.Text.Contains(".pdf"))
			{
				int fromLastSlash = textBoxPDF.Text.LastIndexOf("\\");
				string outputFileName = textBoxPDF.Text.Substring(fromLastSlash+1,textBoxPDF.Text.Length-(fromLastSlash+1)).Replace(".pdf","") + "_merged.pdf";
				
				if (textBox_outputPDF.Text != "")
				{
					int lastSlash = textBox_outputPDF.Text.LastIndexOf("\\");
					// The directory is taken with its trailing backslash. With no backslash,
					// LastIndexOf returns -1 and the directory is empty, so the name stands alone.
					string outputDirectory = textBox_outputPDF.Text.Substring(0,lastSlash + 1);
					openFileDialogOutputPDF.FileName = outputDirectory + outputFileName;
				}
				else
				{
					openFileDialogOutputPDF.FileName = outputFileName;
				}
			}
			// The dialog opens even without a suggestion; CheckFileExists is off, so a new file
			// name is accepted.
			openFileDialogOutputPDF.ShowDialog();
		}

		
		private void openFileDialogOutputPDF_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{
			textBox_outputPDF.Text = openFileDialogOutputPDF.FileName;
		}
		
		
		private void LoadProperties()
		{
			// Restores the user settings written by SaveProperties on the last merge.
			textBoxPDF.Text = global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.pdfInputPath;
			textBox_outputPDF.Text = global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.pdfOutputPath;
			checkBox_addMargins.Checked = global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.addMargins;
			checkBox_bookmarks.Checked = global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.processBookmarks;
			checkBox_remarks.Checked = global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.processRemarks;
		}


		private void SaveProperties()
		{
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.pdfInputPath = textBoxPDF.Text;
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.pdfOutputPath = textBox_outputPDF.Text;
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.addMargins = checkBox_addMargins.Checked;
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.processBookmarks = checkBox_bookmarks.Checked;
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.processRemarks = checkBox_remarks.Checked;
			// Persists the values so they survive a restart.
			global::Free_PDF_Annotation_Merger_for_eee_Note.Properties.Settings.Default.Save();
		}

		
		/// <summary>
		/// Mirrors EnableButtons; a control added to one list must be added to the other.
		/// </summary>
		private void DisableButtons()
		{
			textBox_outputPDF.Enabled = false;
			textBoxPDF.Enabled = false;
			button_ChoosePDF.Enabled = false;
			button_outputPDF.Enabled = false;
			checkBox_addMargins.Enabled = false;
			checkBox_bookmarks.Enabled = false;
			checkBox_remarks.Enabled = false;
			button_merge.Enabled = false;

		}
		private void EnableButtons()
		{
			textBox_outputPDF.Enabled = true;
			textBoxPDF.Enabled = true;
			button_ChoosePDF.Enabled = true;
			button_outputPDF.Enabled = true;
			checkBox_addMargins.Enabled = true;
			checkBox_bookmarks.Enabled = true;
			checkBox_remarks.Enabled = true;
			button_merge.Enabled = true;
		}
		
		private void backgroundWorkerMerge_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Error holds any exception that escaped DoWork. This handler runs on the UI thread,
			// and EnableButtons runs whether or not there was an error.
			if (e.Error != null)
			{
				MessageBox.Show(e.Error.Message, e.Error.GetType().Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
				SetConsoleText("\r\n" + e.Error.Message);
			}
			EnableButtons();
		}
		
		private void backgroundWorkerMerge_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Reported values are 10, 80·i/n and 100, all inside the bar's default 0–100 range.
			progressBarMerge.Value = e.ProgressPercentage;
		}
		
		
		private void SetConsoleText(string text)
		{
			// InvokeRequired required compares the thread ID of the
			// calling thread to the thread ID of the creating thread.
			// If these threads are different, it returns true.
			if (this.textBox_console.InvokeRequired)
			{    
				SetTextCallback d = new SetTextCallback(SetConsoleText);
				// Invoke blocks the worker until the UI thread has appended the text, so log lines
				// keep their order.
				this.Invoke(d, new object[] { text });
			}
			else
			{    
				// Each call rewrites the whole text with the new line appended.
				textBox_console.Text += text;
			}
		}
		
		// Delegate for cross thread call to SetConsoleText.
 		private delegate void SetTextCallback(string text);
	}
}
