/*
 * Shows a per-work-day cash history grid with summary cards. The constructor ensures the
 * cash-movement schema, runs the designer setup, then clears the form and rebuilds it through
 * AccountUi: five cards, a toolbar and the designer's history grid. Reload runs one aggregate
 * query over work days, binds the grid, and fills the cards. Each toolbar dialog calls Reload
 * after it closes, so the figures reflect its changes.
 */
using billiard;
using System; using System.Data; using System.Drawing; using System.Windows.Forms;
namespace billiard
{
public class frmDailyCash : Form
{
 private readonly string connString="Data Source=billiard.db;Version=3;";
 private Label[] cards;
 private System.ComponentModel.IContainer components;
 private Label label1;
 private Label label2;
 private Label label3;
 private Label label4;
 private Label lblGameIncome;
 private Label lblCafeIncome;
 private Label lblDiscount;
 private Label lblFinal;
 private DataGridView dgvHistory;
 /// <summary>
 /// InitializeComponent must run first so dgvHistory exists. Controls.Clear then drops the designer
 /// labels, and only the grid is re-added, at layout row 3.
 /// </summary>
 public frmDailyCash(){CashMovements.EnsureSchema(connString);InitializeComponent();Controls.Clear();AccountUi.Form(this,"صندوق و روزهای کاری");var main=AccountUi.Layout(this,"صندوق و روزهای کاری","مانده صندوق = دریافتی بازی و بوفه و بدهی + واریز − برداشت | مبالغ به ریال");cards=AccountUi.Cards(main,"دریافتی روز","واریز روز","برداشت روز","تغییر صندوق روز","مانده کل صندوق");var fp=AccountUi.Toolbar();var r=AccountUi.Button("تازه‌سازی");fp.Controls.Add(r);r.Click+=(s,e)=>Reload();var rep=AccountUi.Button("گزارش نقدی و نسیه");fp.Controls.Add(rep);rep.Click+=(s,e)=>{using(var f=new frmPaymentReport(connString))f.ShowDialog(this);Reload();};var m=AccountUi.Button("واریز / برداشت و گزارش");fp.Controls.Add(m);m.Click+=(s,e)=>{using(var f=new CashMovementForm(connString))f.ShowDialog(this);Reload();};main.Controls.Add(fp,0,2);AccountUi.Grid(dgvHistory);main.Controls.Add(dgvHistory,0,3);}
 private void frmDailyCash_Load(object sender,EventArgs e){Reload();}
 private void Reload()
 {
  // The LEFT JOIN keeps days with no payments, and IFNULL turns their sums into 0. Movement and
  // ledger totals use correlated subqueries, so joined payment rows do not multiply them. The
  // end-of-day balance sums ledger changes for every day whose id is at most this day's id, a
  // running total ordered by id.
  var dt=CustomerAccounts.Query(connString,@"SELECT wd.id,wd.work_date AS 'روز کاری',
CASE WHEN wd.status=1 THEN 'باز' ELSE 'بسته' END AS 'وضعیت',
IFNULL(SUM(CASE WHEN p.kind='نقدی' THEN p.amount ELSE 0 END),0) AS 'نقدی بازی',
IFNULL(SUM(CASE WHEN p.kind='وصول بدهی' THEN p.amount ELSE 0 END),0) AS 'وصول بدهی',
IFNULL(SUM(CASE WHEN p.kind IN ('نقدی','وصول بدهی','بوفه مستقیم') THEN p.amount ELSE 0 END),0) AS 'وجه دریافتی',
IFNULL(SUM(CASE WHEN p.kind='بوفه مستقیم' THEN p.amount ELSE 0 END),0) AS 'بوفه مستقیم',
IFNULL(SUM(CASE WHEN p.kind='نسیه' THEN p.amount ELSE 0 END),0) AS 'نسیه',
IFNULL((SELECT SUM(h.cafe_total) FROM game_history h WHERE h.work_day_id=wd.id AND h.status<>2),0) AS 'بوفه فاکتورشده',
IFNULL((SELECT SUM(amount) FROM cash_movements m WHERE m.work_day_id=wd.id AND m.direction=1),0) AS 'واریز',
IFNULL((SELECT SUM(amount) FROM cash_movements m WHERE m.work_day_id=wd.id AND m.direction=-1),0) AS 'برداشت',
IFNULL((SELECT SUM(change) FROM cash_ledger l WHERE l.work_day_id=wd.id),0) AS 'تغییر صندوق',
IFNULL((SELECT SUM(change) FROM cash_ledger l WHERE l.work_day_id<=wd.id),0) AS 'مانده پایان روز'
FROM work_days wd LEFT JOIN all_payment_report p ON p.work_day_id=wd.id GROUP BY wd.id,wd.work_date,wd.status ORDER BY wd.id DESC");
  // The id column stays bound but hidden. N0 shows money with thousands separators and no
  // decimals.
  dgvHistory.DataSource=dt;dgvHistory.Columns["id"].Visible=false;string[] moneyCols={"نقدی بازی","وصول بدهی","وجه دریافتی","نسیه","بوفه فاکتورشده","بوفه مستقیم","واریز","برداشت","تغییر صندوق","مانده پایان روز"};foreach(string c in moneyCols)dgvHistory.Columns[c].DefaultCellStyle.Format="N0";
  // Rows are sorted by id descending, so Rows[0] is the newest day and feeds cards 0–3, which show
  // 0 when no day exists. Card 4 takes the overall balance from CashMovements.Balance.
  string[] cols={"وجه دریافتی","واریز","برداشت","تغییر صندوق"};for(int i=0;i<cols.Length;i++)AccountUi.SetCard(cards[i],dt.Rows.Count==0?0:Convert.ToDecimal(dt.Rows[0][cols[i]]),true);AccountUi.SetCard(cards[4],CashMovements.Balance(connString),true);
 }
 protected override void Dispose(bool disposing){if(disposing&&components!=null)components.Dispose();base.Dispose(disposing);}
 private static void SetupLabel(Label l,string name,int x,int width,int tab,string text,bool value)
 {
  // Every label sits at y=55, and value labels are drawn in dark red.
  l.AutoSize=true;l.Font=new Font("Vazirmatn Light",12f);if(value)l.ForeColor=Color.DarkRed;l.Location=new Point(x,55);l.Name=name;l.Size=new Size(width,27);l.TabIndex=tab;l.Text=text;
 }
 private void InitializeComponent()
 {
  label1=new Label();label2=new Label();label3=new Label();label4=new Label();
  lblGameIncome=new Label();lblCafeIncome=new Label();lblDiscount=new Label();lblFinal=new Label();
  dgvHistory=new DataGridView();
  ((System.ComponentModel.ISupportInitialize)dgvHistory).BeginInit();
  SuspendLayout();
  SetupLabel(label1,"label1",698,73,1,"درآمد بازی",false);
  SetupLabel(label2,"label2",497,75,2,"درآمد بوفه",false);
  SetupLabel(label3,"label3",296,57,3,"تخفیف",false);
  SetupLabel(label4,"label4",121,64,4,"جمع کل",false);
  SetupLabel(lblGameIncome,"lblGameIncome",590,55,5,"label1",true);
  SetupLabel(lblCafeIncome,"lblCafeIncome",386,55,6,"label1",true);
  SetupLabel(lblDiscount,"lblDiscount",191,55,7,"label1",true);
  SetupLabel(lblFinal,"lblFinal",12,55,8,"label1",true);
  dgvHistory.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.AutoSize;
  dgvHistory.Location=new Point(12,158);dgvHistory.Name="dgvHistory";dgvHistory.RightToLeft=RightToLeft.Yes;dgvHistory.Size=new Size(763,280);dgvHistory.TabIndex=9;
  AutoScaleDimensions=new SizeF(6f,13f);AutoScaleMode=AutoScaleMode.Font;BackColor=Color.DarkSeaGreen;ClientSize=new Size(789,450);
  Controls.Add(dgvHistory);Controls.Add(lblFinal);Controls.Add(lblDiscount);Controls.Add(lblCafeIncome);Controls.Add(lblGameIncome);
  Controls.Add(label4);Controls.Add(label3);Controls.Add(label2);Controls.Add(label1);
  MaximizeBox=false;Name="frmDailyCash";Text="صندوق روزانه";
  Load+=new EventHandler(frmDailyCash_Load);
  ((System.ComponentModel.ISupportInitialize)dgvHistory).EndInit();
  ResumeLayout(false);
  PerformLayout();
 }
}
}
