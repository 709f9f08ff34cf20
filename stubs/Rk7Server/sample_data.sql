-- Sample RK7 data for the Rk7Server stand-in, dated relative to now (local time): one open shift, two
-- checks closed an hour ago (one with a void, payments and a discount) and one closed ten days ago.
INSERT INTO EMPLOYEES VALUES (1, 'Kasiere Ilze', 0), (2, 'Viesmīlis Toms', NULL), (3, 'Atlaists', 1);
INSERT INTO MENUITEMS VALUES (101, 'Zupa', 0), (102, 'Kafija', 0), (103, 'Vecais ēdiens', 1);
INSERT INTO CASHGROUPS VALUES (1, 'Kase 1', 1, 3), (2, 'Kase 2', NULL, NULL);
INSERT INTO RESTAURANTS VALUES (1, 'Jūrmala', 3);
INSERT INTO CURRENCIES VALUES (1, 'Skaidra nauda'), (2, 'Karte');
INSERT INTO GLOBALSHIFTS VALUES (1, 42, '{A1}', date('now', 'localtime'), 0);
INSERT INTO PRINTCHECKS VALUES
  (5001, 1, 1, 11, datetime('now', 'localtime', '-1 hours'), datetime('now', 'localtime', '-70 minutes'), datetime('now', 'localtime', '-1 hours'), 42, 2, 12.5, 1.0, 11.5, 2, 0),
  (5002, 1, 1, 12, datetime('now', 'localtime', '-50 minutes'), NULL, NULL, 42, 1, 3.0, 0, 3.0, NULL, 0),
  (4001, 1, 1, 9, datetime('now', 'localtime', '-10 days'), NULL, NULL, 30, 1, 9.0, 0, 9.0, 1, 0);
INSERT INTO SESSIONDISHES VALUES
  (5001, 1, 1, 101, 1, 7.0, 7.0, 2, 0), (5001, 1, 2, 102, 2, 5.5, 4.5, 2, 0),
  (5002, 1, 1, 102, 1, 3.0, 3.0, 1, 0), (4001, 1, 1, 101, 1, 9.0, 9.0, 1, 0);
INSERT INTO DISHVOIDS VALUES (5001, 1, 3, 102, 'Kafija', 1, 2.5, datetime('now', 'localtime', '-65 minutes'), 2, 0, 1);
INSERT INTO PAYMENTS VALUES (5001, 1, 1, 1, 6.5, 1, 0), (5001, 1, 2, 7, 5.0, 1, 0), (5002, 1, 1, 2, 3.0, 1, 0), (4001, 1, 1, 1, 9.0, 1, 0);
INSERT INTO DISCPARTS VALUES (5001, 1, 10, 1.0, 0);
INSERT INTO ORDERS VALUES (5001, 1, 7), (5002, 1, 3), (4001, 1, 1);
INSERT INTO OPERATIONLOG VALUES
  (1, 5001, 1, datetime('now', 'localtime', '-65 minutes'), 309, 2, 'void Kafija', 102),
  (1, 5001, 1, datetime('now', 'localtime', '-62 minutes'), 203, 9, 'discount', 10),
  (1, 5002, 2, datetime('now', 'localtime', '-55 minutes'), 100, 1, 'login', 0);
