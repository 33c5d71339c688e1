/*
 * Creates and upgrades the SQLite schema from embedded SQL scripts, and records cafe sales against
 * product stock. AppDatabase.EnsureSchema runs each table group's setup in a fixed order. The base
 * and cafe scripts are applied only when their marker checks show they are missing, and a
 * timestamped copy of the file is taken first for the cafe upgrade. CafeService methods each open
 * their own connection and do all their reads and writes in one transaction, committing only at
 * the end. An exception thrown midway therefore leaves earlier changes in that call uncommitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Obledex.Storage;

namespace billiard
{
    static class AppDatabase
    {
        /// <summary>
        /// The base tables are created first and the cafe upgrade second (it starts with
        /// CustomerAccounts.EnsureSchema); the remaining modules follow in the order listed.
        /// </summary>
        internal static void EnsureSchema(string connection)
        {
            EnsureBase(connection);EnsureCafe(connection);TableCatalog.EnsureLayout(connection);ScheduledDiscounts.EnsureSchema(connection);ConsoleBilling.EnsureSchema(connection);CashMovements.EnsureSchema(connection);AdminRecovery.EnsureSchema(connection);}
        static void EnsureBase(string connection)
        {
            using(var con=new SQLiteConnection(connection))
            {
                con.Open();
                // Any existing non-internal table counts as an initialised database, so the base
                // script runs only against an empty file.
                using(var count=new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'",con))
                    if(Convert.ToInt32(count.ExecuteScalar())>0)return;
                using(var transaction=con.BeginTransaction())
                {
                    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("billiard.BaseSchema.sql"))
                    using(var reader=new StreamReader(stream))
                    using(var create=new SQLiteCommand(reader.ReadToEnd(),con,transaction))
                    {
                        // Commit follows the script, so a failure part way through leaves the
                        // transaction uncommitted.
                        create.ExecuteNonQuery();transaction.Commit();
                    }
                }
            }
        }
        static void EnsureCafe(string connection)
        {
            CustomerAccounts.EnsureSchema(connection);
            using(var con=new SQLiteConnection(connection))
            {
                // A sqlite_master entry named cafe_schema marks the cafe upgrade as applied; its
                // presence skips both the backup copy and the script.
                con.Open();using(var count=new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name='cafe_schema'",con))if(Convert.ToInt32(count.ExecuteScalar())!=0)return;
                var path=new SQLiteConnectionStringBuilder(connection).DataSource;
                // For a file database the copy is written beside it as the full path plus
                // ".before-cafe-" plus a millisecond timestamp plus ".bak"; in-memory databases
                // get no copy.
                if(path!=":memory:")using(var backup=new SQLiteConnection("Data Source="+Path.GetFullPath(path)+".before-cafe-"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".bak"))
                {
                    // A page count of -1 asks the SQLite online backup to copy every page of main
                    // in one step, before the cafe script changes anything.
                    backup.Open();con.BackupDatabase(backup,"main","main",-1,null,0);
                }
                using(var tr=con.BeginTransaction())
                using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("billiard.CafeSchema.sql"))
                using(var reader=new StreamReader(stream))
                using(var create=new SQLiteCommand(reader.ReadToEnd(),con,tr)){create.ExecuteNonQuery();tr.Commit();}
            }
        }
    }
    /// <summary>
    /// One cart line for a direct sale: the product, the quantity, and the unit price the cart
    /// expects in whole units.
    /// </summary>
    sealed class CafeLine{internal int ProductId,Quantity;internal long Price;}
    static class CafeService
    {
        /// <summary>
        /// Returns the open work day (status 1) with the highest id and throws when no day is open.
        /// </summary>
        static int ActiveDay(SQLiteConnection con,SQLiteTransaction tr)
        {
            using(var day=new SQLiteCommand("SELECT id FROM work_days WHERE status=1 ORDER BY id DESC LIMIT 1",con,tr))
            {
                object value=day.ExecuteScalar();if(value==null)throw new InvalidOperationException("ابتدا روز کاری را باز کنید.");
                return Convert.ToInt32(value);
            }
        }
        /// <summary>
        /// Records a direct sale with no table and returns its id, made idempotent by the caller's
        /// request string.
        /// </summary>
        internal static long Checkout(string connection,IEnumerable<CafeLine> items,string request)
        {
            // Sorting by product id makes the cart key independent of the order in which items
            // were added.
            Licensing.Demand();var lines=items.OrderBy(i=>i.ProductId).ToArray();
            // Rejects a blank request, an empty cart, any quantity of 0 or less, any price below
            // 1, and repeated product ids.
            if(string.IsNullOrWhiteSpace(request)||lines.Length==0||lines.Any(i=>i.Quantity<=0||i.Price<1)||lines.Select(i=>i.ProductId).Distinct().Count()!=lines.Length)throw new InvalidOperationException("سبد خرید معتبر نیست.");
            // For example, lines (3, 2, 500) and (7, 1, 1200) give the key "3:2:500;7:1:1200";
            // invariant culture keeps the digits stable.
            string key=string.Join(";",lines.Select(i=>i.ProductId.ToString(CultureInfo.InvariantCulture)+":"+i.Quantity.ToString(CultureInfo.InvariantCulture)+":"+i.Price.ToString(CultureInfo.InvariantCulture)));
            // For the example above the total is 2*500 + 1*1200 = 2200; checked makes an overflow
            // throw instead of wrapping.
            long total=0;foreach(var line in lines)total=checked(total+line.Price*line.Quantity);
            using(var con=new SQLiteConnection(connection))
            {
                con.Open();using(var tr=con.BeginTransaction())
                {
                    using(var existing=new SQLiteCommand("SELECT id,cart_key FROM cafe_direct_sales WHERE request_id=@r",con,tr))
                    {
                        // A repeated request id returns the stored sale id without writing
                        // anything, but throws if the same id arrives with a different cart.
                        existing.Parameters.AddWithValue("@r",request);using(var reader=existing.ExecuteReader())if(reader.Read()){if(reader["cart_key"].ToString()!=key)throw new InvalidOperationException("این شناسه برای سبد دیگری ثبت شده است.");return Convert.ToInt64(reader["id"]);}
                    }
                    // The work-day check comes after the replay lookup, so a replayed request
                    // succeeds even when no day is open.
                    int day=ActiveDay(con,tr);
                    using(var sale=new SQLiteCommand("INSERT INTO cafe_direct_sales(request_id,cart_key,sale_time,work_day_id,operator_name,total) VALUES(@r,@key,@date,@day,@user,@total)",con,tr))
                    {
                        sale.Parameters.AddWithValue("@r",request);sale.Parameters.AddWithValue("@key",key);
                        sale.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture));sale.Parameters.AddWithValue("@day",day);
                        sale.Parameters.AddWithValue("@user",CurrentUser.UserName??"");sale.Parameters.AddWithValue("@total",total);sale.ExecuteNonQuery();
                    }
                    long saleId=con.LastInsertRowId;
                    foreach(var line in lines)
                    {
                        // Stock falls only if enough remains and the product's current price
                        // equals the cart price; otherwise zero rows change and the whole sale is
                        // abandoned before Commit.
                        using(var stock=new SQLiteCommand("UPDATE products SET stock=stock-@qty WHERE id=@id AND stock>=@qty AND price=@price",con,tr))
                        {
                            stock.Parameters.AddWithValue("@qty",line.Quantity);stock.Parameters.AddWithValue("@id",line.ProductId);stock.Parameters.AddWithValue("@price",line.Price);
                            if(stock.ExecuteNonQuery()!=1)throw new InvalidOperationException("موجودی یا قیمت کالا تغییر کرده است؛ کالا را از سبد حذف و دوباره انتخاب کنید.");
                        }
                        // The product name is copied at sale time, so later renames do not alter
                        // recorded items.
                        using(var item=new SQLiteCommand("INSERT INTO cafe_direct_items(sale_id,product_id,product_name,qty,unit_price) SELECT @sale,id,name,@qty,@price FROM products WHERE id=@id",con,tr))
                        {
                            item.Parameters.AddWithValue("@sale",saleId);item.Parameters.AddWithValue("@id",line.ProductId);item.Parameters.AddWithValue("@qty",line.Quantity);item.Parameters.AddWithValue("@price",line.Price);item.ExecuteNonQuery();
                        }
                    }
                    tr.Commit();return saleId;
                }
            }
        }
        /// <summary>
        /// Throws unless the table has at least one game with status 1.
        /// </summary>
        static void RequireTable(SQLiteConnection con,SQLiteTransaction tr,int table)
        {
            using(var cmd=new SQLiteCommand("SELECT COUNT(*) FROM games WHERE table_id=@table AND status=1",con,tr))
            {cmd.Parameters.AddWithValue("@table",table);if(Convert.ToInt32(cmd.ExecuteScalar())==0)throw new InvalidOperationException("این میز بازی فعال ندارد.");}
        }
        internal static void AddToTable(string connection,int table,int product,int quantity)
        {
            // A quantity of 0 or less is rejected before the database is opened.
            Licensing.Demand();if(quantity<=0)throw new InvalidOperationException("تعداد معتبر نیست.");
            using(var con=new SQLiteConnection(connection))
            {
                con.Open();using(var tr=con.BeginTransaction())
                {
                    // ActiveDay's result is discarded here; the call only makes an open work day a
                    // precondition.
                    RequireTable(con,tr,table);ActiveDay(con,tr);
                    // Stock is reserved first; a missing product, short stock or non-positive
                    // price aborts with nothing written.
                    using(var stock=new SQLiteCommand("UPDATE products SET stock=stock-@qty WHERE id=@id AND stock>=@qty AND price>0",con,tr))
                    {
                        stock.Parameters.AddWithValue("@qty",quantity);stock.Parameters.AddWithValue("@id",product);
                        if(stock.ExecuteNonQuery()!=1)throw new InvalidOperationException("موجودی کافی نیست یا قیمت کالا معتبر نیست.");
                    }
                    // Reuses the oldest order row for this table and product only if its unit
                    // price still matches the product's price, so a price change starts a separate
                    // row.
                    using(var existing=new SQLiteCommand("SELECT co.id FROM cafe_orders co JOIN products p ON p.id=co.product_id\r\nWHERE co.table_id=@table AND co.product_id=@id AND co.unit_price=p.price ORDER BY co.id LIMIT 1",con,tr))
                    {
                        existing.Parameters.AddWithValue("@table",table);existing.Parameters.AddWithValue("@id",product);
                        object order=existing.ExecuteScalar();
                        // The insert copies the current name and price from products, and the
                        // update only adds quantity; every parameter is bound either way, with
                        // @order as DBNull for inserts.
                        using(var write=new SQLiteCommand(order==null?"INSERT INTO cafe_orders(table_id,product_id,product_name,qty,unit_price,order_time)\r\nSELECT @table,id,name,@qty,price,@date FROM products WHERE id=@product":"UPDATE cafe_orders SET qty=qty+@qty WHERE id=@order",con,tr))
                        {
                            write.Parameters.AddWithValue("@table",table);write.Parameters.AddWithValue("@product",product);write.Parameters.AddWithValue("@qty",quantity);
                            write.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture));write.Parameters.AddWithValue("@order",order??DBNull.Value);write.ExecuteNonQuery();
                        }
                    }
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// A null order id acts on every cafe order of the table; otherwise only that row, which
        /// must also belong to the table.
        /// </summary>
        internal static void RemoveFromTable(string connection,int table,int? order,bool allQuantity)
        {
            Licensing.Demand();
            using(var con=new SQLiteConnection(connection))
            {
                con.Open();using(var tr=con.BeginTransaction())
                {
                    // Rows are loaded into a DataTable first, so the reader is closed before the
                    // same connection updates them.
                    RequireTable(con,tr,table);var rows=new System.Data.DataTable();
                    using(var read=new SQLiteCommand("SELECT id,product_id,qty FROM cafe_orders WHERE table_id=@table AND (@order IS NULL OR id=@order)",con,tr))
                    {
                        read.Parameters.AddWithValue("@table",table);read.Parameters.AddWithValue("@order",order??(object)DBNull.Value);
                        using(var reader=read.ExecuteReader())rows.Load(reader);
                    }
                    foreach(System.Data.DataRow row in rows.Rows)
                    {
                        // back is what returns to stock: the whole quantity, or 1. For example,
                        // qty 3 with allQuantity false leaves 2, while qty 1 is deleted.
                        int qty=Convert.ToInt32(row["qty"]),back=allQuantity?qty:1;
                        using(var delete=new SQLiteCommand(qty==back?"DELETE FROM cafe_orders WHERE id=@id":"UPDATE cafe_orders SET qty=qty-1 WHERE id=@id",con,tr)){delete.Parameters.AddWithValue("@id",row["id"]);delete.ExecuteNonQuery();}
                        // A missing product throws after the order row has changed, and that
                        // change is lost because Commit is never reached.
                        using(var stock=new SQLiteCommand("UPDATE products SET stock=stock+@qty WHERE id=@id",con,tr))
                        {stock.Parameters.AddWithValue("@qty",back);stock.Parameters.AddWithValue("@id",row["product_id"]);if(stock.ExecuteNonQuery()!=1)throw new InvalidOperationException("کالای سفارش پیدا نشد.");}
                    }tr.Commit();
                }
            }
        }
        /// <summary>
        /// An id of 0 inserts a new product; any other id updates that product.
        /// </summary>
        internal static void SaveProduct(string connection,int id,string name,decimal price,int stock)
        {
            // Price must be a positive whole number no larger than int.MaxValue, so 1500.5 fails
            // because Truncate gives 1500; stock may be 0 but not negative.
            Licensing.Demand();AppSecurity.RequireAdmin();if(string.IsNullOrWhiteSpace(name)||price<=0||price>int.MaxValue||decimal.Truncate(price)!=price||stock<0)throw new InvalidOperationException("نام، قیمت صحیح مثبت و موجودی غیرمنفی وارد کنید.");
            using(var con=new SQLiteConnection(connection))
            {
                con.Open();using(var cmd=new SQLiteCommand(id==0?"INSERT INTO products(name,price,stock) VALUES(@name,@price,@stock)":"UPDATE products SET name=@name,price=@price,stock=@stock WHERE id=@id",con))
                {
                    // @id is bound for the insert as well, where it is unused.
                    cmd.Parameters.AddWithValue("@name",name.Trim());cmd.Parameters.AddWithValue("@price",price);cmd.Parameters.AddWithValue("@stock",stock);cmd.Parameters.AddWithValue("@id",id);
                    // For an update, zero affected rows means no product has that id.
                    if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("کالا پیدا نشد.");
                }
            }
        }
    }
}
