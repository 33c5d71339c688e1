-- Customer accounts. customers.account_balance follows the entries less the receipts through
-- the triggers below; account_schema marks this step as done.
CREATE TABLE customer_account_entries(id INTEGER PRIMARY KEY AUTOINCREMENT, customer_code TEXT NOT NULL, amount INTEGER NOT NULL, entry_date TEXT NOT NULL, table_name TEXT, work_day_id INTEGER, part_id INTEGER, history_part_id INTEGER);
CREATE TABLE customer_receipts(id INTEGER PRIMARY KEY AUTOINCREMENT, request_id TEXT NOT NULL UNIQUE, customer_code TEXT NOT NULL, amount INTEGER NOT NULL, received_at TEXT NOT NULL, work_day_id INTEGER, operator_name TEXT, note TEXT);
CREATE TABLE cash_payment_times(id INTEGER PRIMARY KEY AUTOINCREMENT, part_id INTEGER, history_part_id INTEGER, paid_at TEXT NOT NULL, work_day_id INTEGER);
CREATE TRIGGER account_entry_insert AFTER INSERT ON customer_account_entries BEGIN UPDATE customers SET account_balance=account_balance+NEW.amount WHERE code=NEW.customer_code; END;
CREATE TRIGGER account_entry_delete AFTER DELETE ON customer_account_entries BEGIN UPDATE customers SET account_balance=account_balance-OLD.amount WHERE code=OLD.customer_code; END;
CREATE TRIGGER account_entry_update AFTER UPDATE OF customer_code,amount ON customer_account_entries BEGIN UPDATE customers SET account_balance=account_balance-OLD.amount WHERE code=OLD.customer_code; UPDATE customers SET account_balance=account_balance+NEW.amount WHERE code=NEW.customer_code; END;
CREATE TRIGGER account_receipt_insert AFTER INSERT ON customer_receipts BEGIN UPDATE customers SET account_balance=account_balance-NEW.amount WHERE code=NEW.customer_code; END;
CREATE TRIGGER account_receipt_delete AFTER DELETE ON customer_receipts BEGIN UPDATE customers SET account_balance=account_balance+OLD.amount WHERE code=OLD.customer_code; END;
CREATE TRIGGER account_receipt_update AFTER UPDATE OF customer_code,amount ON customer_receipts BEGIN UPDATE customers SET account_balance=account_balance+OLD.amount WHERE code=OLD.customer_code; UPDATE customers SET account_balance=account_balance-NEW.amount WHERE code=NEW.customer_code; END;
CREATE VIEW customer_account_balances AS SELECT c.code,
 IFNULL((SELECT SUM(e.amount) FROM customer_account_entries e WHERE e.customer_code=c.code),0) AS total_credit,
 IFNULL((SELECT SUM(r.amount) FROM customer_receipts r WHERE r.customer_code=c.code),0) AS total_received,
 c.account_balance AS balance FROM customers c;
CREATE VIEW customer_account_statement AS
 SELECT customer_code, id, entry_date AS event_date, 'نسیه' AS kind, table_name, amount AS debit, 0 AS credit, '' AS note FROM customer_account_entries
 UNION ALL SELECT customer_code, id, received_at, 'دریافت وجه', NULL, 0, amount, note FROM customer_receipts;
CREATE VIEW account_schema AS SELECT 1 AS version;
