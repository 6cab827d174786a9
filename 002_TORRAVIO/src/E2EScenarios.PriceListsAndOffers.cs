/*
 * Runs two end-to-end scenarios through the real windows and the database. The first covers price
 * lists that override item master rates inside a date and time window. The second covers coupons,
 * birthday offers and bill messages that wait in an outbox until a provider sends them. Each
 * scenario seeds what it lacks (tables, a customer), acts through windows opened with E2E.Open and
 * driven by E2E.Do, and reads refusals from MessageBox.SilentLog. It then calls T with an id, a
 * description, the expected values joined by '|' and the actual values joined the same way. Later
 * checks rely on earlier steps: bills are priced by the lists saved first, and coupon QA10's two
 * uses are spent across D31-02 and counted in D31-05.
 */
namespace TORRAVIO
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    internal static partial class E2EScenarios
    {
        // Iteration 31's price lists: happy-hour and diwali lists in a window, the item master rate as the fallback.
        private static async Task Qa31PriceLists()
        {
            // Seeding runs only when table PL1 is missing, so a rerun reuses the existing row
            // instead of inserting a duplicate.
            if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='PL1'")) == 0)
                Exec("insert into tblTableName (TableName, Status, Visibility) values ('PL1', 0, 1)");
            // Both values are taken once and handed to the steps, so every window they save is set
            // against the same moment.
            DateTime now = DateTime.Now, today = DateTime.Today;

            var pw = await E2E.Open<PriceListsWindow>();
            // The log count before a save is handed to LastMsg, so only messages logged after this
            // point are read as that save's refusal.
            int before = MessageBox.SilentLog.Count;
            var steps = new PriceListSteps { pw = pw, today = today, now = now };
            await E2E.Do("PRICE LISTS: ends before it starts", steps.SaveReversedDates);
            string endsBefore = LastMsg(before);
            before = MessageBox.SilentLog.Count;
            await E2E.Do("PRICE LISTS: one time only", steps.SaveTimeWithoutDay);
            string oneTime = LastMsg(before);
            before = MessageBox.SilentLog.Count;
            await E2E.Do("PRICE LISTS: no items", steps.SaveWithoutPrices);
            string noItems = LastMsg(before);

            before = MessageBox.SilentLog.Count;
            await E2E.Do("PRICE LISTS: Happy hour", steps.SaveHappyHour);
            await E2E.Do("PRICE LISTS: Diwali", steps.SaveDiwali);
            // "Last week" is edited again on a rerun rather than added twice. Its window is over,
            // so it must never set a rate.
            await E2E.Do("PRICE LISTS: Last week", steps.SaveLastWeek);
            // The window's Now text is read while it is still open; the expected text lists Diwali
            // before Happy hour.
            string nowText = pw.Now;
            await E2E.Do("PRICE LISTS: screenshot", steps.Shoot);
            await E2E.CloseAll();

            // The fourth field counts all stored lists and expects 3. So the three refused saves
            // must add nothing, and Last week must be updated rather than added again on a rerun.
            T("PL31-01",
                "MASTER > PRICE LISTS: Happy hour (every date, an hour either side of now, priority 1: Chowmein 150, Burger 170), Diwali (today and 4 days, priority 2: Burger 160), Last week (over, priority 5: Burger 10); refused: a list ending before it starts, one time of the window only, a list without items; the screen says which lists apply now",
                "yes|yes|yes|3|Now: Diwali, Happy hour.",
                string.Join("|", new[] { endsBefore.Contains("cannot end before it starts") ? "yes" : endsBefore, oneTime.Contains("both times") ? "yes" : oneTime,
                    noItems.Contains("at least one item") ? "yes" : noItems, TORRAVIO.Inventory.PriceLists.All().Count.ToString(), nowText }), "");

            // Item ids are looked up by name so the rate checks and reports use the same items the
            // bills sell.
            int burger = ItemIdOf("Burger"), chow = ItemIdOf("Chowmein"), thali = ItemIdOf("Thali");
            // RateFor gets the item, its master rate and null, and returns the master rate when no
            // list applies, as Thali's 250 shows. Burger falls under both Diwali (priority 2, 160)
            // and Happy hour (priority 1, 170), and the expected 160 means the higher priority
            // number wins.
            T("PL31-02",
                "the price now: Burger 160 (Diwali, priority 2, over Happy hour 170; Last week 10 is over), Chowmein 150 (Happy hour), Thali 250 (no list: item master)",
                "160|150|250", string.Join("|", new[]
            {
                S(TORRAVIO.Inventory.PriceLists.RateFor(burger, 200m, null)),
                S(TORRAVIO.Inventory.PriceLists.RateFor(chow, 180m, null)),
                S(TORRAVIO.Inventory.PriceLists.RateFor(thali, 250m, null))
            }), "");

            // The bill takes the rates: Burger is Diwali, Chowmein Happy hour, Thali the item master.
            await Kot("PL1", ("Food", "Burger", 1), ("Food", "Chowmein", 1), ("Food", "Thali", 1));
            // The KOT id is the newest TranType=1 row, read right after Kot so it is the order
            // just placed.
            int order = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster where TranType=1"));
            // Rates gives each line's item, rate and stamped list, with 'master' for lines priced
            // from the item master.
            string kotRates = Rates(order);
            // The table bill is paid in cash; its grand total should be 160 + 150 + 250 = 560.
            int bill = await SaveTable(await TableBill("PL1"), "btnCash");
            T("PL31-03", "KOT: Burger 160 (Diwali), Chowmein 150 (Happy hour), Thali 250 (item master) - each line stamped with its list; the table bill keeps the prices and the lists: 560",
                "Burger 160 Diwali, Chowmein 150 Happy hour, Thali 250 master|Burger 160 Diwali, Chowmein 150 Happy hour, Thali 250 master|560",
                string.Join("|", new[]
            {
                kotRates, Rates(bill), S(E2E.Num(E2E.Scalar("select GrandTotal from tblTranMaster where ID=" + bill)))
            }), "");

            // A fresh window is opened because CloseAll closed the old one, and it is stored in
            // steps too, since the step methods use steps.pw.
            steps.pw = pw = await E2E.Open<PriceListsWindow>();
            await E2E.Do("PRICE LISTS: Happy hour priority 2", steps.RaiseHappyHourPriority);
            // With Happy hour raised to priority 2 the two lists tie on Burger, and 160 is still
            // expected: Diwali's five days are narrower than Happy hour's every date, so a tie
            // goes to the narrower window.
            string equal = S(TORRAVIO.Inventory.PriceLists.RateFor(burger, 200m, null));
            // A list for today only at priority 2 is the narrower list, so its Burger rate 155
            // wins. Switching it off restores 160.
            await E2E.Do("PRICE LISTS: Today only", steps.SaveTodayOnly);
            // The today-only list ties at priority 2 but spans one day, so its 155 should win.
            string narrow = S(TORRAVIO.Inventory.PriceLists.RateFor(burger, 200m, null));
            await E2E.Do("PRICE LISTS: Today only off", steps.SwitchOffTodayOnly);
            // Once the today-only list is switched off, Burger should return to Diwali's 160.
            string off = S(TORRAVIO.Inventory.PriceLists.RateFor(burger, 200m, null));
            // Happy hour moves to a window two to three hours ahead, so it no longer applies now
            // and Chowmein's rate falls back to its 180 master rate.
            await E2E.Do("PRICE LISTS: Happy hour later", steps.MoveHappyHourLater);
            await E2E.CloseAll();
            // Chowmein is read after the move, so no list covers it now and RateFor should return
            // the 180 passed as the master rate.
            T("PL31-04", "equal priority 2: Diwali (5 days) wins over Happy hour (every date) - 160; a list for today only at priority 2 wins - 155; switched off - 160 again; Happy hour moved to a later window - Chowmein 180", "160|155|160|180",
                string.Join("|", new[] { equal, narrow, off, S(TORRAVIO.Inventory.PriceLists.RateFor(chow, 180m, null)) }), "");

            // The counter sale priced the same way.
            var qsr = await E2E.Open<frmQsrSale>();
            await E2E.Idle(200);
            // The Food group tile in panel4 is clicked first; the item tiles are then found by
            // caption in panel5.
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(qsr, "panel4"), "Food"), "QSR: group Food");
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(qsr, "panel5"), "Burger"), "QSR: Burger");
            await E2E.Click((ButtonBase)Tile(E2E.C<Panel>(qsr, "panel5"), "Chowmein"), "QSR: Chowmein");
            // The counter sale comes after Happy hour moved, so Chowmein is priced at 180 and the
            // total should be 160 + 180 = 340.
            int counter = await SaveCounter(qsr);
            T("PL31-05", "counter sale outside happy hour: Burger 160 (Diwali), Chowmein 180 (item master); 340", "Burger 160 Diwali, Chowmein 180 master|340",
                Rates(counter) + "|" + S(E2E.Num(E2E.Scalar("select GrandTotal from tblTranMaster where ID=" + counter))), "");

            // Reports group the sales by the list the bill stamped.
            var rep = TORRAVIO.Inventory.PriceLists.SalesByList(today, today);
            // Diwali's Rs 320 is the table bill's Burger plus the counter Burger at 160 each.
            // Happy hour's Rs 150 is only the table bill's Chowmein, since the counter Chowmein
            // was sold after the move and counts as item master price.
            T("PL31-06", "REPORTS > SALES BY PRICE LIST: Diwali Rs 320 (2 burgers at 160), Happy hour Rs 150 (1 chowmein); the other lines under 'Item master price'", "Rs 320.00|Rs 150.00|yes",
                string.Join("|", new[] { SummaryValue(rep, "Diwali"), SummaryValue(rep, "Happy hour"), rep.Summary.Any(x => x.Item1 == "Item master price") ? "yes" : "no" }),
                string.Join("; ", rep.Summary.Select(x => x.Item1 + " " + x.Item2)));
        }

        // Iteration 31: coupons, birthday offers and the bill's thank-you message, through an SMS gateway and WhatsApp.
        private static async Task Qa31Reach()
        {
            // Three tables for the coupon cycles; a customer to give offers to.
            foreach (string name in new[] { "RC1", "RC2", "RC3" })
                if (E2E.Num(E2E.Scalar("select count(*) from tblTableName where TableName='" + name + "'")) == 0)
                    Exec("insert into tblTableName (TableName, Status, Visibility) values ('" + name + "', 0, 1)");
            // The customer is created through the customers window only when the mobile number is
            // not found, so reruns keep one record.
            if (TORRAVIO.Inventory.Sales.CustomerByMobile("9888800091") == null)
            {
                var cw = await E2E.Open<CustomersWindow>();
                await E2E.Do("CUSTOMERS: Reach Guest", () => { cw.Fill("9888800091", "Reach Guest"); cw.SaveNow(); });
                await E2E.CloseAll();
            }
            // The id is read again after the possible save, and the birthday checks use it to
            // match this customer's offers.
            int guest = TORRAVIO.Inventory.Sales.CustomerByMobile("9888800091").Id;

            var ow = await E2E.Open<OffersWindow>();
            int before = MessageBox.SilentLog.Count;
            // The arguments are read back in D31-01 as code, percent, minimum bill, validity dates
            // and uses. BAD has three letters, so the save is refused with the 4 to 20 letter
            // rule.
            await E2E.Do("OFFERS: code BAD", () => ow.Coupon("BAD", "10", "0", null, null, "0", false));
            string bad = LastMsg(before);
            await E2E.Do("OFFERS: QA10", () => ow.Coupon("QA10", "10", "300", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(30), "2", false));
            before = MessageBox.SilentLog.Count;
            // Saving QA10 a second time with other values must be refused as already used, leaving
            // the first coupon's settings in place.
            await E2E.Do("OFFERS: QA10 again", () => ow.Coupon("QA10", "15", "0", null, null, "0", false));
            string dup = LastMsg(before);
            await E2E.Do("OFFERS: screenshot", () => E2E.Snap(ow, "manual31_offers"));
            await E2E.CloseAll();
            // Find is given lower case 'qa10' and is expected to return QA10, so the lookup
            // ignores case.
            var coupon = TORRAVIO.Inventory.Reach.Find("qa10");
            T("D31-01", "OFFERS AND COUPONS: QA10 = 10 % off, bill at least Rs 300, 2 bills, valid this month; refused: a 3-letter code, a code already used", "yes|10|300|2|yes",
                string.Join("|", new[] { bad.Contains("4 to 20 letters") ? "yes" : bad, Convert.ToString(coupon?.Percent), S(coupon?.MinBill ?? 0m),
                    Convert.ToString(coupon?.UsesLeft), dup.Contains("already used") ? "yes" : dup }), "");

            // The coupon on table bills: refused below its minimum, then two bills take its two uses, a third is refused.
            await Kot("RC1", ("Food", "Thali", 1));
            var sale = await TableBill("RC1");
            // Thali alone is 250, below the 300 minimum, so ApplyCoupon returns a refusal text.
            // The window is then closed without saving, so the KOT stays on the table.
            string small = ""; await E2E.Do("SALE: QA10 on 250", () => small = sale.ApplyCoupon("QA10"));
            await E2E.CloseAll();
            await Kot("RC1", ("Food", "Chowmein", 1)); // 430 in all
            // No new items are added for RC1, so this bill covers both KOTs already on the table:
            // 250 + 180 = 430. Ten percent of that is the 43 expected in tblCouponUse.
            var (_, one, msg1) = await SaleWithCoupon("RC1", new (string, string, int)[0], "QA10", false);
            // RC2 bills the same two items, 430, and takes QA10's second and last use.
            var (_, two, msg2) = await SaleWithCoupon("RC2", new[] { ("Food", "Thali", 1), ("Food", "Chowmein", 1) }, "QA10", false);
            // a third use
            await Kot("RC3", ("Food", "Thali", 1), ("Food", "Chowmein", 1));
            sale = await TableBill("RC3");
            string third = ""; await E2E.Do("SALE: QA10 a third time", () => third = sale.ApplyCoupon("QA10"));
            // The RC3 bill is paid and saved after the refusal, so it closes without the coupon.
            await E2E.Click(sale, "btnCash"); await E2E.Click(sale, "btnSave"); await E2E.CloseAll();
            T("D31-02",
                "a coupon on a table bill: QA10 on a Rs 250 bill is refused (minimum Rs 300); on 430 it gives 10 % (disper 10, Rs 43) and is recorded with the bill; the second bill takes the last use; a third is refused (used up)", "yes|10|1|43|1|yes",
                string.Join("|", new[] { small.Contains("at least Rs 300") ? "yes" : small, S(E2E.Num(E2E.Scalar("select disper from tblTranMaster where ID=" + one))),
                    E2E.Num(E2E.Scalar("select count(*) from tblCouponUse where TranID=" + one)).ToString(), S(E2E.Num(E2E.Scalar("select Discount from tblCouponUse where TranID=" + one))),
                    E2E.Num(E2E.Scalar("select count(*) from tblCouponUse where TranID=" + two)).ToString(), third.Contains("used up") ? "yes" : third }),
                msg1 + " / " + msg2);

            // Birthday offers: the customer's in three days. Make them, with the message ready to send.
            var ow2 = await E2E.Open<OffersWindow>();
            // Only the month and day matter: they are taken from three days ahead so the birthday
            // is listed with InDays 3, and the year 1990 just fills in a birth year.
            await E2E.Do("OFFERS: Reach Guest's birthday", () => ow2.Dates("9888800091", new DateTime(1990, DateTime.Today.AddDays(3).Month, DateTime.Today.AddDays(3).Day), null));
            // Offers gets a 7 day window and 15 percent; the personal coupon it makes is found by
            // this customer's id and a BDAY code prefix.
            await E2E.Do("OFFERS: make offers (7 days, 15 %)", () => ow2.Offers("7", "15"));
            await E2E.CloseAll();
            var occ = TORRAVIO.Inventory.Reach.Upcoming(7).FirstOrDefault(o => o.CustomerId == guest);
            var bdayCoupon = TORRAVIO.Inventory.Reach.Coupons().FirstOrDefault(c => c.CustomerId == guest && c.Code.StartsWith("BDAY"));
            // WhyNot returns null when the coupon may be used, shown as 'allowed'. Customer id 0
            // is not the guest, so the personal coupon must be refused with its one-customer rule.
            string other = bdayCoupon != null ? (TORRAVIO.Inventory.Reach.WhyNot(bdayCoupon, 1000m, 0, DateTime.Now) ?? "allowed") : "no coupon";
            string mine = bdayCoupon != null ? (TORRAVIO.Inventory.Reach.WhyNot(bdayCoupon, 1000m, guest, DateTime.Now) ?? "allowed") : "no coupon";
            T("D31-03",
                "birthdays: Reach Guest's birthday in 3 days is listed; a personal 15 % coupon is made for them (one use, a week either side); another customer cannot use it; its message waits in the outbox as NOT CONFIGURED (no provider set)",
                "Birthday|3|15|yes|allowed|NOT CONFIGURED",
                string.Join("|", new[] { Convert.ToString(occ?.Kind), Convert.ToString(occ?.InDays), Convert.ToString(bdayCoupon?.Percent), other.Contains("one customer only") ? "yes" : other, mine,
                    Convert.ToString(E2E.Scalar("select top 1 Status from tblMessageOutbox where Kind='BIRTHDAY' order by ID desc")) }), "");

            // The bill thank-you message: with no provider it says so and sends nothing.
            var mw = await E2E.Open<MessagesWindow>();
            await E2E.Do("MESSAGES: bill messages on, no provider", () => { mw.Setup("NONE", "", true, "https://g.page/r/qa-review"); });
            // State is read right after setup and is expected to say nothing is sent while the
            // provider is NONE.
            string none = mw.State;
            await E2E.CloseAll();
            // The thank-you message, sent with an SMS gateway (a stand-in handler answers - no real service
            // in this test) and then through WhatsApp.
            await Kot("RC1", ("Food", "Thali", 1));
            sale = await TableBill("RC1");
            // The customer's mobile is entered on the bill so saving it queues a thank-you message
            // for that number.
            await E2E.Do("SALE: customer's mobile", () => E2E.C<TextBox>(sale, "mobileno").Text = "9888800091");
            int bill = await SaveTable(sale, "btnCash");
            string billNo = Convert.ToString(E2E.Scalar("select BillNo from tblTranMaster where ID=" + bill));
            // The status is read before any send attempt, so it shows how the message was queued:
            // NOT CONFIGURED.
            string queued = Convert.ToString(E2E.Scalar("select top 1 Status from tblMessageOutbox where TranID=" + bill + " and Kind='BILL'"));
            // With no provider, a send pass should move nothing out and return 0.
            int sentNone = TORRAVIO.Inventory.Reach.SendQueued(50);
            var fake = new FakeProvider();
            // HandlerOverride sends outgoing requests to fake, which records them in Requests; the
            // finally block resets it to null so nothing after this scenario uses fake.
            TORRAVIO.Inventory.Reach.HandlerOverride = fake;
            try
            {
                mw = await E2E.Open<MessagesWindow>();
                await E2E.Do("MESSAGES: SMS gateway", () => mw.Setup("SMS", "https://sms.example.test/send?to={mobile}&msg={text}", true, "https://g.page/r/qa-review"));
                await E2E.CloseAll();
                TORRAVIO.Inventory.Reach.Requeue(); // the bill's message waited as 'no provider'
                // At least one message should go out, including the requeued thank-you for this
                // bill.
                int wentOut = TORRAVIO.Inventory.Reach.SendQueued(50);
                // The request is matched on its unescaped URL, since the bill number sits escaped
                // in the query string.
                var sms = fake.Requests.FirstOrDefault(r => Uri.UnescapeDataString(r.Url).Contains(billNo));
                string smsStatus = Convert.ToString(E2E.Scalar("select top 1 Status from tblMessageOutbox where TranID=" + bill + " and Kind='BILL'"));

                // WhatsApp: a refused token from the provider - the outbox reports FAILED with the answer.
                TORRAVIO.Inventory.Reach.SaveProvider("WHATSAPP", "", "123456789", "qa-test-token", true, TORRAVIO.Inventory.Reach.BillTemplate, "");
                // fake now answers 401 and its earlier requests are cleared, so FirstOrDefault
                // below picks the WhatsApp request.
                fake.Answer = HttpStatusCode.Unauthorized; fake.Requests.Clear();
                TORRAVIO.Inventory.Reach.Queue("9888800091", "BILL", "QA WhatsApp", 0);
                TORRAVIO.Inventory.Reach.SendQueued(50);
                var wa = fake.Requests.FirstOrDefault();
                // The & joins status and error into one string, expected as 'FAILED 401
                // Unauthorized'.
                string waStatus = Convert.ToString(E2E.Scalar("select top 1 Status & ' ' & [Error] from tblMessageOutbox where [Text]='QA WhatsApp' order by ID desc"));
                // The provider is set back to NONE before the checks, so a later run starts again
                // with nothing configured.
                TORRAVIO.Inventory.Reach.SaveProvider("NONE", "", "", "", false, TORRAVIO.Inventory.Reach.BillTemplate, "");
                T("D31-04",
                    "MESSAGES: no provider - nothing sent, the bill's thank-you waits as NOT CONFIGURED; an SMS gateway set up (a stand-in answers in this test, no real service): queued again and accepted - the gateway gets 919888800091 and the text with the bill number and the feedback link; WhatsApp with a refused token - FAILED with the provider's answer (401), the request carries the token and the WhatsApp body",
                    "yes|NOT CONFIGURED|0|yes|SENT|yes|yes|FAILED 401 Unauthorized",
                    string.Join("|", new[] { none.Contains("nothing is sent") ? "yes" : none, queued, sentNone.ToString(),
                        wentOut >= 1 && sms.Url != null && sms.Url.Contains("to=919888800091") ? "yes" : (wentOut + " " + sms.Url), smsStatus,
                        sms.Url != null && Uri.UnescapeDataString(sms.Url).Contains("g.page/r/qa-review") ? "yes" : "no",
                        (wa.Auth == "Bearer qa-test-token" && wa.Body.Contains("\"messaging_product\":\"whatsapp\"") && wa.Url.Contains("/123456789/messages")) ? "yes" : (wa.Url + " " + wa.Auth),
                        waStatus }), "");
            }
            finally { TORRAVIO.Inventory.Reach.HandlerOverride = null; }

            // Coupon report's numbers.
            var cr = TORRAVIO.Inventory.Reach.CouponReport(DateTime.Today, DateTime.Today);
            // Two bills carry QA10 and each took 43 off a 430 bill, giving Rs 86. A refused or
            // third attempt records no use, so it adds nothing.
            T("D31-05", "REPORTS > COUPONS AND OFFERS: QA10 on 2 bills, Rs 86 discount (43 + 43)", "2|Rs 86.00",
                cr.Summary.First(x => x.Item1 == "Bills with a coupon").Item2 + "|" + cr.Summary.First(x => x.Item1 == "Discount given").Item2, "");
        }
    }
}
