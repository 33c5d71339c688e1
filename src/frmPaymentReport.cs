/*
 * Lists payment events from the all_payment_report view for a date range and totals them into five
 * cards. The list can be narrowed by kind and by a text search over customer code, customer name
 * and table. Reload runs on Load and on the show button, rebuilding the grid and cards together
 * from one query.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Obledex.Storage;

namespace billiard {
public sealed class frmPaymentReport : Form {
    private readonly string connection;private readonly Label[] cards;
    private readonly PersianDatePicker from=new PersianDatePicker{Width=162,Value=DateTime.Today},to=new PersianDatePicker{Width=162,Value=DateTime.Today};
    private readonly ComboBox kind=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=125};
    private readonly TextBox search=new TextBox{Width=135}; private readonly DataGridView grid=new DataGridView();
    public frmPaymentReport(string connectionString){
        connection=connectionString; AccountUi.Form(this,"گزارش نقدی، نسیه و وصول مطالبات");
        var layout=AccountUi.Layout(this,"گزارش مالی بازی و بوفه مستقیم","مبالغ به ریال | نقدی، نسیه، وصول بدهی و خرید مستقیم از بوفه");
        cards=AccountUi.Cards(layout,"نقدی بازی","وصول بدهی","بوفه مستقیم","جمع دریافتی","نسیه ثبت‌شده");
        var toolbar=AccountUi.Toolbar(); toolbar.Controls.Add(AccountUi.Caption("از")); toolbar.Controls.Add(from);
        toolbar.Controls.Add(AccountUi.Caption("تا")); toolbar.Controls.Add(to); kind.Items.AddRange(new object[]{"همه","نقدی","نسیه","وصول بدهی","بوفه مستقیم"});kind.SelectedIndex=0;
        toolbar.Controls.Add(kind); toolbar.Controls.Add(AccountUi.Caption("نام / کد / میز")); toolbar.Controls.Add(search);
        var show=AccountUi.Button("نمایش گزارش",null); toolbar.Controls.Add(show); show.Click+=delegate{Reload();}; layout.Controls.Add(toolbar,0,2);
        AccountUi.Grid(grid); layout.Controls.Add(grid,0,3); Load+=delegate{Reload();};
    }
    /// <summary>
    /// An inverted range only shows a message, and the grid keeps its previous contents.
    /// </summary>
    private void Reload(){if(from.Value.Date>to.Value.Date){MessageBox.Show(this,"تاریخ شروع باید قبل از پایان باشد.");return;}
        // Both dates are inclusive and compared as invariant yyyy-MM-dd text against
        // date(event_date). Choosing the first kind item turns the kind filter off. The search is
        // wrapped in %, so an empty box matches every row, and the LEFT JOIN keeps rows with no
        // matching customer.
        var t=CustomerAccounts.Query(connection, @"SELECT event_date AS 'تاریخ',kind AS 'نوع',p.customer_code AS 'کد مشتری',
TRIM(IFNULL(c.first_name,'')||' '||IFNULL(c.last_name,'')) AS 'مشتری',table_name AS 'میز',amount AS 'مبلغ'
FROM all_payment_report p LEFT JOIN customers c ON c.code=p.customer_code
WHERE date(event_date) BETWEEN @from AND @to AND (@kind='همه' OR kind=@kind)
AND (p.customer_code LIKE @search OR table_name LIKE @search OR IFNULL(c.first_name,'')||' '||IFNULL(c.last_name,'') LIKE @search)
ORDER BY event_date DESC","@from",from.Value.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),"@to",to.Value.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),"@kind",kind.Text,"@search","%"+search.Text.Trim()+"%");
        // Any kind other than the three named ones, including debt collection, is added to debt.
        decimal game=0,debt=0,sale=0,credit=0;foreach(DataRow row in t.Rows){decimal amount=Convert.ToDecimal(row["مبلغ"]);switch(row["نوع"].ToString()){case "نقدی":game+=amount;break;case "نسیه":credit+=amount;break;case "بوفه مستقیم":sale+=amount;break;default:debt+=amount;break;}}
        // The received total is game+debt+sale and excludes credit. Example: game 100, debt 50,
        // sale 30 and credit 70 give 180.
        AccountUi.SetCard(cards[0],game,true);AccountUi.SetCard(cards[1],debt,true);AccountUi.SetCard(cards[2],sale,true);AccountUi.SetCard(cards[3],game+debt+sale,true);AccountUi.SetCard(cards[4],credit,true);
        grid.DataSource=t;grid.Columns["مبلغ"].HeaderText="مبلغ (ریال)";grid.Columns["مبلغ"].DefaultCellStyle.Format="N0";grid.Columns["تاریخ"].MinimumWidth=155;
        // Credit rows are orange, cash rows green, and every other kind light blue.
        foreach(DataGridViewRow row in grid.Rows)AccountUi.RowColor(row,row.Cells["نوع"].Value.ToString()=="نسیه"?AccountUi.Orange:row.Cells["نوع"].Value.ToString()=="نقدی"?AccountUi.Green:Color.FromArgb(224,237,255));
    }
}
}
