/*
 * Shows one customer's account: three totals cards, a dated statement with a running balance, and
 * a toolbar for recording a payment. Reload fills everything from the customer_account_balances
 * and customer_account_statement views. It runs on Load, on refresh, and after each recorded
 * payment. Receive posts the amount through CustomerAccounts.Receive together with a request id
 * held by this form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obledex.Storage;

namespace billiard {
public sealed class frmCustomerAccount : Form {
    private readonly string connection, code; private readonly Label[] cards;
    private readonly DataGridView grid=new DataGridView(); private readonly TextBox amount=new TextBox{Width=145},note=new TextBox{Width=180};
    /// <summary>
    /// requestId is replaced only after a successful Receive, so a retry after a failure sends the
    /// same id as the failed attempt.
    /// </summary>
    private readonly Button receive=AccountUi.Button("ثبت دریافت وجه",Color.SeaGreen); private string requestId=Guid.NewGuid().ToString();
    public frmCustomerAccount(string connectionString,string customerCode,string customerName){
        Money.Bind(amount);
        connection=connectionString; code=customerCode; AccountUi.Form(this,"حساب مشتری | "+customerName);
        var layout=AccountUi.Layout(this,customerName+"  •  کد "+code,"دفتر حساب مشتری | نارنجی: بدهکار شدن · سبز: دریافت وجه");
        cards=AccountUi.Cards(layout,"کل نسیه","مجموع دریافتی","مانده بدهی");
        var toolbar=AccountUi.Toolbar(); toolbar.Controls.Add(AccountUi.Caption("دریافت (ریال)")); toolbar.Controls.Add(amount);
        toolbar.Controls.Add(AccountUi.Caption("توضیحات")); toolbar.Controls.Add(note); toolbar.Controls.Add(receive);
        // Fills the amount with customers.account_balance, read fresh from the database rather
        // than from the card.
        var full=AccountUi.Button("کل مانده",null); toolbar.Controls.Add(full); full.Click+=delegate{amount.Text=Money.Format(Balance());};
        var refresh=AccountUi.Button("تازه‌سازی",null); toolbar.Controls.Add(refresh); refresh.Click+=delegate{Reload();};
        layout.Controls.Add(toolbar,0,2); AccountUi.Grid(grid); layout.Controls.Add(grid,0,3);
        receive.Click+=Receive; Load+=delegate{Reload();};
    }
    /// <summary>
    /// Returns 0 when no customer has this code.
    /// </summary>
    private decimal Balance(){var t=CustomerAccounts.Query(connection,"SELECT account_balance FROM customers WHERE code=@code","@code",code);return t.Rows.Count==0?0:Convert.ToDecimal(t.Rows[0][0]);}
    private void Reload(){
        // An unknown code closes the form instead of showing empty totals.
        var rows=CustomerAccounts.Query(connection,"SELECT * FROM customer_account_balances WHERE code=@code","@code",code); if(rows.Rows.Count==0){Close();return;}
        var r=rows.Rows[0]; AccountUi.SetCard(cards[0],Convert.ToDecimal(r["total_credit"]),true);AccountUi.SetCard(cards[1],Convert.ToDecimal(r["total_received"]),true);
        // Payments stay disabled while the balance is zero or negative.
        AccountUi.SetCard(cards[2],Convert.ToDecimal(r["balance"]),true); receive.Enabled=Convert.ToDecimal(r["balance"])>0;
        // The running balance sums debit minus credit in the same order as the rows: by date, then
        // kind 'نسیه' before other kinds, then by id. Example: a 500 debit and a 200 payment on
        // one date show 500 and then 300, never -200 first.
        var t=CustomerAccounts.Query(connection,@"SELECT event_date AS 'تاریخ',kind AS 'نوع',table_name AS 'میز',
debit AS 'بدهکار',credit AS 'بستانکار',note AS 'توضیحات',
SUM(debit-credit) OVER(ORDER BY event_date,CASE WHEN kind='نسیه' THEN 0 ELSE 1 END,id ROWS UNBOUNDED PRECEDING) AS 'مانده'
FROM customer_account_statement WHERE customer_code=@code
ORDER BY event_date,CASE WHEN kind='نسیه' THEN 0 ELSE 1 END,id","@code",code);
        grid.DataSource=t; foreach(string c in new[]{"بدهکار","بستانکار","مانده"})grid.Columns[c].DefaultCellStyle.Format="N0"; grid.Columns["تاریخ"].MinimumWidth=155;
        foreach(DataGridViewRow row in grid.Rows)AccountUi.RowColor(row,Convert.ToDecimal(row.Cells["بدهکار"].Value)>0?AccountUi.Orange:AccountUi.Green);
    }
    private void Receive(object sender,EventArgs e){decimal value;if(!Money.TryParse(amount.Text,out value)||value<=0){MessageBox.Show(this,"مبلغ دریافتی را وارد کنید.");return;}
        if(MessageBox.Show(this,"دریافت مبلغ "+Money.Format(value)+" ریال از مشتری با کد "+code+" ثبت شود؟","ثبت رسید",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        // The button stays disabled during the call. On success, Reload re-enables it according to
        // the new balance. On failure, it is re-enabled and the input is kept for a retry.
        receive.Enabled=false;
        try{CustomerAccounts.Receive(connection,code,value,note.Text.Trim(),requestId);requestId=Guid.NewGuid().ToString();amount.Clear();note.Clear();Reload();}
        catch(Exception ex){MessageBox.Show(this,ex.Message,"دریافت ثبت نشد");receive.Enabled=true;}
    }
}
}
