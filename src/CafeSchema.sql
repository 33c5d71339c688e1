-- Snack bar: products, table orders, direct sales and the report views; cafe_schema marks this
-- step as done.
CREATE TABLE products(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, price INTEGER NOT NULL, stock INTEGER NOT NULL DEFAULT 0);
CREATE TABLE cafe_orders(id INTEGER PRIMARY KEY AUTOINCREMENT, table_id INTEGER NOT NULL, product_id INTEGER NOT NULL, product_name TEXT NOT NULL, qty INTEGER NOT NULL, unit_price INTEGER NOT NULL, order_time TEXT NOT NULL);
CREATE TABLE cafe_sales(id INTEGER PRIMARY KEY AUTOINCREMENT, product_id INTEGER, qty INTEGER, unit_price INTEGER, sale_time TEXT);
CREATE TABLE cafe_direct_sales(id INTEGER PRIMARY KEY AUTOINCREMENT, request_id TEXT NOT NULL UNIQUE, cart_key TEXT NOT NULL, sale_time TEXT NOT NULL, work_day_id INTEGER NOT NULL, operator_name TEXT, total INTEGER NOT NULL);
CREATE TABLE cafe_direct_items(id INTEGER PRIMARY KEY AUTOINCREMENT, sale_id INTEGER NOT NULL, product_id INTEGER NOT NULL, product_name TEXT NOT NULL, qty INTEGER NOT NULL, unit_price INTEGER NOT NULL);
CREATE VIEW cafe_sales_report AS
 SELECT 'میز باز' AS source, t.table_name AS place, o.product_name, o.unit_price, o.qty, o.qty*o.unit_price AS total, o.order_time AS event_date FROM cafe_orders o LEFT JOIN tables_data t ON t.id=o.table_id
 UNION ALL SELECT 'میز بسته‌شده', h.table_name, c.product_name, c.unit_price, c.qty, c.total_price, h.close_date FROM game_history_cafe c JOIN game_history h ON h.id=c.history_id
 UNION ALL SELECT 'خرید مستقیم', 'بوفه', i.product_name, i.unit_price, i.qty, i.qty*i.unit_price, s.sale_time FROM cafe_direct_items i JOIN cafe_direct_sales s ON s.id=i.sale_id;
CREATE VIEW all_payment_report AS
 SELECT c.work_day_id, c.paid_at AS event_date, 'نقدی' AS kind, CAST(NULL AS TEXT) AS customer_code, COALESCE(h.table_name, t.table_name) AS table_name,
  CASE WHEN c.history_part_id IS NOT NULL THEN hp.final_amount ELSE p.amount-IFNULL(p.discount,0) END AS amount
  FROM cash_payment_times c LEFT JOIN game_history_parts hp ON hp.id=c.history_part_id LEFT JOIN game_history h ON h.id=hp.history_id
  LEFT JOIN game_parts p ON p.id=c.part_id LEFT JOIN games g ON g.id=p.game_id LEFT JOIN tables_data t ON t.id=g.table_id
 UNION ALL SELECT work_day_id, entry_date, 'نسیه', customer_code, table_name, amount FROM customer_account_entries
 UNION ALL SELECT work_day_id, received_at, 'وصول بدهی', customer_code, NULL, amount FROM customer_receipts
 UNION ALL SELECT work_day_id, sale_time, 'بوفه مستقیم', NULL, NULL, total FROM cafe_direct_sales;
CREATE VIEW cafe_schema AS SELECT 1 AS version;
