/*
 * Shows cafe sales from cafe_sales_report, filtered by a date range, a sale type and a product or
 * table search, with per-type totals in summary cards. The constructor clears the designer layout,
 * rebuilds the form with AccountUi helpers and re-adds the designer grid. The Load event and the
 * toolbar button both call LoadAllCafeSales, which queries, adds a Persian date column, sums the
 * totals and binds the grid.
 */
using System;
using System.Windows.Forms;
using MD.PersianDateTime;
namespace billiard;
public partial class frmCafeReport : Form
{
 private readonly string connection="Data Source=billiard.db;Version=3;";private readonly TextBox search=new TextBox{Width=180};
 private readonly ComboBox source=new ComboBox{Width=150,DropDownStyle=ComboBoxStyle.DropDownList};private readonly PersianDatePicker from=new PersianDatePicker{Width=162,Value=DateTime.Today},to=new PersianDatePicker{Width=162,Value=DateTime.Today};private Label[] cards;
 public frmCafeReport(){InitializeComponent();Controls.Clear();AccountUi.Form(this,"گزارش فروش بوفه");var r=AccountUi.Layout(this,"گزارش فروش بوفه","فروش مستقیم و سفارش میزها | قیمت ثبت\u200Cشده زمان خرید، به ریال");cards=AccountUi.Cards(r,new[]{"بوفه میز باز","بوفه میز بسته","خرید مستقیم","مجموع فروش"});var b=AccountUi.Toolbar();b.Controls.Add(AccountUi.Caption("از"));b.Controls.Add(from);b.Controls.Add(AccountUi.Caption("تا"));b.Controls.Add(to);source.Items.AddRange(new object[]{"همه","میز باز","میز بسته\u200Cشده","خرید مستقیم"});source.SelectedIndex=0;b.Controls.Add(source);b.Controls.Add(AccountUi.Caption("کالا / میز"));b.Controls.Add(search);var refresh=AccountUi.Button("نمایش گزارش");refresh.Click+=(s,e)=>LoadAllCafeSales();b.Controls.Add(refresh);r.Controls.Add(b,0,2);AccountUi.Grid(dgvCafeReport);r.Controls.Add(dgvCafeReport,0,3);}
 private void frmCafeReport_Load(object sender,EventArgs e){LoadAllCafeSales();}
 /// <summary>
 /// Dates go out as invariant yyyy-MM-dd so that the BETWEEN against date(event_date) includes both
 /// days. An empty search becomes "%%", which matches any non-null place or product. Any type that
 /// is neither open nor closed counts as direct, so the last card sums every row. For example, open
 /// 50,000 and direct 20,000 give cards of 50,000, 0, 20,000 and 70,000.
 /// </summary>
 private void LoadAllCafeSales(){if(from.Value.Date>to.Value.Date){MessageBox.Show(this,"بازه تاریخ معتبر نیست.");return;}var dt=CustomerAccounts.Query(connection,"SELECT source AS 'نوع فروش',place AS 'میز',product_name AS 'کالا',unit_price AS 'فی (ریال)',qty AS 'تعداد',total AS 'جمع (ریال)',event_date FROM cafe_sales_report\r\nWHERE date(event_date) BETWEEN @from AND @to AND (@source='همه' OR source=@source) AND (product_name LIKE @s OR place LIKE @s) ORDER BY event_date DESC","@from",from.Value.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),"@to",to.Value.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),"@source",source.Text,"@s","%"+search.Text.Trim()+"%");dt.Columns.Add("تاریخ شمسی");decimal openSales=0,closedSales=0,direct=0;foreach(System.Data.DataRow row in dt.Rows){if(DateTime.TryParse(Convert.ToString(row["event_date"]),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d))row["تاریخ شمسی"]=new PersianDateTime(d).ToString("yyyy/MM/dd HH:mm",null);var amount=Convert.ToDecimal(row["جمع (ریال)"]);switch(row["نوع فروش"].ToString()){case"میز باز":openSales+=amount;break;case"میز بسته\u200Cشده":closedSales+=amount;break;default:direct+=amount;break;}}AccountUi.SetCard(cards[0],openSales,true);AccountUi.SetCard(cards[1],closedSales,true);AccountUi.SetCard(cards[2],direct,true);AccountUi.SetCard(cards[3],openSales+closedSales+direct,true);dgvCafeReport.DataSource=dt;dgvCafeReport.Columns["event_date"].Visible=false;dgvCafeReport.Columns["فی (ریال)"].DefaultCellStyle.Format=dgvCafeReport.Columns["جمع (ریال)"].DefaultCellStyle.Format="N0";foreach(DataGridViewRow row in dgvCafeReport.Rows)if(row.Cells["نوع فروش"].Value.ToString()=="خرید مستقیم")AccountUi.RowColor(row,AccountUi.Green);}
}
