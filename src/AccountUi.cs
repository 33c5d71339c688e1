/*
 * Gives the account windows a shared layout and look. Form sets up a window: Persian right-to-left
 * text, a size that fits the screen, and a hook that moves the window back onto the screen when
 * display settings change. Layout adds a four-row grid whose header row FitHeader keeps sized to
 * its wrapped text. Cards fills the second row with labels that SetCard later rewrites, while
 * Toolbar, Caption, Button and Grid give the other pieces a common style. Colors come from
 * Theme.Primary through Navy, and Form calls Theme.Load before setting anything else.
 */
using System; using System.Drawing; using System.Windows.Forms; using Microsoft.Win32; namespace billiard{internal static class AccountUi{internal static Color Navy{get{return Theme.Primary;}}
/// <summary>
/// Cards uses Orange as the fill of its last card.
/// </summary>
internal static readonly Color Orange=Color.FromArgb(255,231,199),Green=Color.FromArgb(221,245,232);
/// <summary>
/// RightToLeft is on but RightToLeftLayout is off, so text reads right to left while controls keep
/// their left-to-right placement.
/// </summary>
internal static void Form(Form form,string title){Theme.Load();form.Text=title+" | کارن";form.Icon=Branding.Icon;form.Font=new Font("Tahoma",10);form.BackColor=Color.FromArgb(244,247,251);form.RightToLeft=RightToLeft.Yes;form.RightToLeftLayout=false;
 form.StartPosition=FormStartPosition.CenterParent;form.AutoScaleMode=AutoScaleMode.Dpi;form.AutoScaleDimensions=new SizeF(96,96);
 // The size is capped by the working area less a margin. On a 1366x728 area the form becomes
 // 1120x693, because 728-35 is smaller than 740.
 Rectangle area=Screen.FromControl(form).WorkingArea;form.Size=new Size(Math.Min(1120,area.Width-30),Math.Min(740,area.Height-35));form.MinimumSize=new Size(640,440);form.AutoScroll=true;
 // SystemEvents can raise this on another thread, so the work is posted with BeginInvoke. The
 // handle check avoids posting before a handle exists. A maximized or minimized window is left
 // alone. A window in the Normal state is shrunk to the new area and clamped inside it: Left 1500
 // and width 1000 on an area whose right edge is 1920 become Left 920.
 EventHandler resized=delegate{if(form.IsDisposed||!form.IsHandleCreated)return;form.BeginInvoke((Action)delegate{if(form.IsDisposed)return;Rectangle wa=Screen.FromControl(form).WorkingArea;if(form.WindowState==FormWindowState.Normal){form.Size=new Size(Math.Min(form.Width,wa.Width),Math.Min(form.Height,wa.Height));form.Location=new Point(Math.Max(wa.Left,Math.Min(form.Left,wa.Right-form.Width)),Math.Max(wa.Top,Math.Min(form.Top,wa.Bottom-form.Height)));}});};
 SystemEvents.DisplaySettingsChanged+=resized;
 // SystemEvents is static and holds its handlers, so unhooking on dispose stops it from calling
 // into a disposed form.
 form.Disposed+=delegate{SystemEvents.DisplaySettingsChanged-=resized;};
 form.MaximizeBox=true;form.Padding=new Padding(18);}
/// <summary>
/// The rows are the header (74 pixels, refitted later), the cards row, a second 90-pixel row, and a
/// fill row that takes the rest of the height.
/// </summary>
internal static TableLayoutPanel Layout(Form form,string title,string subtitle){var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,74));root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));root.RowStyles.Add(new RowStyle(SizeType.Absolute,90));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
 var header=new Label{Dock=DockStyle.Fill,Text=title+"\n"+subtitle,ForeColor=Color.White,BackColor=Navy,Padding=new Padding(16),Font=new Font("Tahoma",12,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft};
 root.Controls.Add(header,0,0);
 // The header is both the container and the measured label, so its own vertical margin is added to
 // the height it needs.
 FitHeader(root,header,header);
 form.Controls.Add(root);return root;}
internal static void FitHeader(TableLayoutPanel root,Control container,params Label[] labels){bool updating=false;
 // The header row is set to the tallest label's wrapped text plus an 8-pixel gap at 96 DPI, scaled
 // to the display, plus the container margin. At 144 DPI the gap is ceil(1.5*8)=12, so text 50
 // high with a margin of 6 gives 68. Labels no wider than their padding are skipped. The height is
 // written only when it differs by more than 1 pixel. The updating flag blocks re-entry, because
 // changing the row raises root.Layout.
 Action resize=delegate{if(updating||root.IsDisposed||!root.IsHandleCreated)return;updating=true;try{int required=0;foreach(var label in labels){if(label.Width<=label.Padding.Horizontal)continue;int text=label.GetPreferredSize(new Size(label.Width,0)).Height;int gap;using(var g=label.CreateGraphics())gap=(int)Math.Ceiling(g.DpiX/96f*8);required=Math.Max(required,text+gap);}required+=container.Margin.Vertical;if(required>0&&Math.Abs(root.RowStyles[0].Height-required)>1f)root.RowStyles[0].Height=required;}finally{updating=false;}};
 // Many events in a row collapse into one posted resize. Until that posted call runs, queued stops
 // further posts.
 bool queued=false;Action schedule=delegate{if(queued||updating||root.IsDisposed||!root.IsHandleCreated)return;queued=true;root.BeginInvoke((Action)delegate{queued=false;resize();});};
 foreach(var label in labels){
  label.SizeChanged+=delegate{schedule();};
  label.FontChanged+=delegate{schedule();};
  label.TextChanged+=delegate{schedule();};
  label.PaddingChanged+=delegate{schedule();};}
 root.Layout+=delegate{schedule();};
 // Nothing is scheduled before a handle exists, so HandleCreated triggers the first measurement.
 root.HandleCreated+=delegate{schedule();};}
/// <summary>
/// Recurses into drop-down children so nested submenus get the font too.
/// </summary>
internal static void MenuFont(ToolStripItemCollection items,Font font){foreach(ToolStripItem item in items){item.Font=font;ToolStripDropDownItem drop=item as ToolStripDropDownItem;if(drop!=null)MenuFont(drop.DropDownItems,font);}}
internal static FlowLayoutPanel Toolbar(){return new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=true,Padding=new Padding(3,10,3,3),AutoScroll=true};}
internal static Label Caption(string text){return new Label{Text=text,AutoSize=true,Margin=new Padding(8,10,3,0)};}
/// <summary>
/// With AutoSize and MinimumSize together, short text keeps a 105x36 button and longer text widens
/// it.
/// </summary>
internal static Button Button(string text,Color? color=null){var b=new Button{Text=text,AutoSize=true,Height=36,MinimumSize=new Size(105,36),BackColor=color ?? Navy,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Padding=new Padding(8,2,8,2)};b.FlatAppearance.BorderSize=0;return b;}
/// <summary>
/// Each card gets an equal percent column and keeps its title in Tag, so SetCard can rebuild the
/// text. It starts with a zero placeholder. The panel goes into row 1 of the grid that Layout made.
/// </summary>
internal static Label[] Cards(TableLayoutPanel root,params string[] titles){var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=titles.Length};var labels=new Label[titles.Length];for(int i=0;i<titles.Length;i++){panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/titles.Length));labels[i]=new Label{Dock=DockStyle.Fill,Text=titles[i]+"\n۰",Tag=titles[i],TextAlign=ContentAlignment.MiddleCenter,BackColor=i==titles.Length-1?Orange:Color.White,ForeColor=Navy,Font=new Font("Tahoma",12,FontStyle.Bold),Margin=new Padding(4,10,4,6)};panel.Controls.Add(labels[i],i,0);}root.Controls.Add(panel,0,1);return labels;}
/// <summary>
/// The currency suffix is added only when monetary is true.
/// </summary>
internal static void SetCard(Label label,decimal value,bool monetary=true){label.Text=label.Tag+"\n"+Money.Format(value)+(monetary?" ریال":"");}
/// <summary>
/// Removing the handler before adding it keeps it attached only once if Grid is called again on the
/// same grid.
/// </summary>
internal static void Grid(DataGridView grid){grid.CellFormatting-=FormatPersianDate;grid.CellFormatting+=FormatPersianDate;grid.Dock=DockStyle.Fill;grid.ReadOnly=true;grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;
grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;grid.ColumnHeadersHeight=44;
// The invariant culture makes cell values format the same whatever the system locale is.
grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;grid.DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleCenter;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(202,222,246);grid.DefaultCellStyle.SelectionForeColor=Navy;grid.RowTemplate.Height=38;grid.DefaultCellStyle.Font=new Font("Tahoma",10);grid.DefaultCellStyle.FormatProvider=global::System.Globalization.CultureInfo.InvariantCulture;grid.GridColor=Color.FromArgb(233,237,243);}
/// <summary>
/// Header cells (index -1) and null values keep the default formatting.
/// </summary>
static void FormatPersianDate(object sender,DataGridViewCellFormattingEventArgs e){var grid=(DataGridView)sender;if(e.RowIndex<0||e.ColumnIndex<0||e.Value==null)return;
// Columns match by Name rather than header text, so a date column must carry one of these four
// names exactly.
string name=grid.Columns[e.ColumnIndex].Name;if(name=="تاریخ"||name=="روز کاری"||name=="event_date"||name=="close_date"){e.Value=PersianDates.Display(e.Value);e.FormattingApplied=true;}}
/// <summary>
/// The selected back color is the row color darkened by 5%, so a selected row keeps its tint.
/// </summary>
internal static void RowColor(DataGridViewRow row,Color color){row.DefaultCellStyle.BackColor=color;row.DefaultCellStyle.SelectionBackColor=ControlPaint.Dark(color,.05f);row.DefaultCellStyle.SelectionForeColor=Navy;}
}}
