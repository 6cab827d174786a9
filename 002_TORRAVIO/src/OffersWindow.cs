/*
 * Runs a window for editing discount coupons, saving customers' birthday and anniversary dates,
 * and making personal coupons for those occasions as they come up. The constructor builds a
 * scrolling form on the left and two grids on the right. Picking a coupon row loads it into the
 * form through Show. OnLoad stops unless Reach.Available is true, then Reload fills both grids
 * from Reach. Save, SaveDates and MakeOffers read the form, call Reach inside Run, and reload only
 * when Run returns true. The internal Coupon, Dates and Offers methods fill the same fields and
 * call those actions, so they pass the same checks and message boxes as the buttons.
 */
using TORRAVIO.Inventory;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO;

public sealed class OffersWindow : InvWindow
{
    /// <summary>
    /// Upper-cased and capped at 20 characters by the control itself. The 4-character minimum in
    /// the label is not checked in this window.
    /// </summary>
    private readonly TextBox _code;

    private readonly TextBox _pct;

    private readonly TextBox _min;

    private readonly TextBox _uses;

    private readonly DatePicker _from;

    private readonly DatePicker _to;

    private readonly CheckBox _once;

    private readonly CheckBox _active;

    private readonly TextBox _mobile;

    private readonly TextBox _offerPct;

    private readonly TextBox _days;

    private readonly DatePicker _birthday;

    private readonly DatePicker _anniversary;

    private readonly DataGrid _coupons;

    private readonly DataGrid _upcoming;

    /// <summary>
    /// Id of the coupon the form is editing. New sets it to 0. Save replaces it with the id
    /// Reach.SaveCoupon returns, so the next Save passes that id.
    /// </summary>
    private int _id;

    public OffersWindow()
        : base("OFFERS AND COUPONS", "Coupon codes, birthday and anniversary offers", "", 1280.0, 820.0)
    {
        _code = new TextBox
        {
            MaxLength = 20,
            CharacterCasing = CharacterCasing.Upper
        };
        _pct = new TextBox();
        // Starts at "0" to match its label's "0 = any". New puts this default back, as it does for
        // _uses.
        _min = new TextBox
        {
            Text = "0"
        };
        _uses = new TextBox
        {
            Text = "0"
        };
        _from = new DatePicker
        {
            MinHeight = 40.0
        };
        _to = new DatePicker
        {
            MinHeight = 40.0
        };
        _once = new CheckBox
        {
            Content = "Once per customer (the customer's mobile on the bill)",
            Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
        };
        _active = new CheckBox
        {
            Content = "In use",
            IsChecked = true,
            Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
        };
        _mobile = new TextBox
        {
            MaxLength = 10
        };
        _offerPct = new TextBox
        {
            Text = "10"
        };
        _days = new TextBox
        {
            Text = "7"
        };
        _birthday = new DatePicker
        {
            MinHeight = 40.0
        };
        _anniversary = new DatePicker
        {
            MinHeight = 40.0
        };
        // Rows come from DataTable views, so selection handlers receive DataRowView items.
        _coupons = Grid(flex: true);
        _upcoming = Grid(flex: true);
        StackPanel stackPanel = new StackPanel();
        stackPanel.Children.Add(H2("Coupon"));
        stackPanel.Children.Add(Label("CODE (4-20 letters / digits, for example DIWALI10)"));
        stackPanel.Children.Add(_code);
        stackPanel.Children.Add(Label("% OFF THE BILL (whole number, 1-90)"));
        stackPanel.Children.Add(_pct);
        stackPanel.Children.Add(Label("MINIMUM BILL (Rs, 0 = any)"));
        stackPanel.Children.Add(_min);
        stackPanel.Children.Add(Label("VALID FROM / UNTIL (empty = always)"));
        stackPanel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = 
            {
                (UIElement)_from,
                (UIElement)new TextBlock
                {
                    Width = 10.0
                },
                (UIElement)_to
            }
        });
        stackPanel.Children.Add(Label("NUMBER OF BILLS (0 = no limit)"));
        stackPanel.Children.Add(_uses);
        stackPanel.Children.Add(_once);
        stackPanel.Children.Add(_active);
        stackPanel.Children.Add(Bar(Btn("_Save coupon", Save, "PrimaryButton"), Btn("_New coupon", New)));
        stackPanel.Children.Add(Section("Customer's birthday and anniversary"));
        stackPanel.Children.Add(Label("CUSTOMER'S MOBILE"));
        stackPanel.Children.Add(_mobile);
        stackPanel.Children.Add(Label("BIRTHDAY / ANNIVERSARY (the day counts, not the year)"));
        stackPanel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = 
            {
                (UIElement)_birthday,
                (UIElement)new TextBlock
                {
                    Width = 10.0
                },
                (UIElement)_anniversary
            }
        });
        stackPanel.Children.Add(Bar(Btn("Save _dates", SaveDates)));
        stackPanel.Children.Add(Section("Offers for the days coming up"));
        stackPanel.Children.Add(Label("WITHIN THE NEXT ... DAYS / % OFF"));
        stackPanel.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = 
            {
                (UIElement)_days,
                (UIElement)new TextBlock
                {
                    Width = 10.0
                },
                (UIElement)_offerPct
            }
        });
        // The Close button calls the base window's Close directly, with a fixed width.
        stackPanel.Children.Add(Bar(Btn("_Make offers", MakeOffers), Btn("_Close", base.Close, null, 110.0)));
        DockPanel dockPanel = new DockPanel();
        TextBlock element = H2("Coupons");
        DockPanel.SetDock(element, Dock.Top);
        dockPanel.Children.Add(element);
        DockPanel.SetDock(_coupons, Dock.Top);
        _coupons.MinHeight = 200.0;
        _coupons.MaxHeight = 320.0;
        dockPanel.Children.Add(_coupons);
        TextBlock textBlock = H2("Birthdays and anniversaries coming up");
        textBlock.Margin = new Thickness(0.0, 12.0, 0.0, 6.0);
        DockPanel.SetDock(textBlock, Dock.Top);
        dockPanel.Children.Add(textBlock);
        // Added last with no dock, so with DockPanel's default LastChildFill this grid takes the
        // space left under the coupon grid. The coupon grid is held between 200 and 320 high.
        dockPanel.Children.Add(_upcoming);
        _days.Width = 90.0;
        _offerPct.Width = 90.0;
        Layout(new ScrollViewer
        {
            Content = stackPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, Card(dockPanel), 480.0);
        // Looks the coupon up again in Reach.Coupons() by the hidden ID column, instead of reading
        // the displayed cells. A missing id gives null, which Show ignores. When Reload swaps
        // ItemsSource, SelectedItem is not a DataRowView, so nothing is loaded.
        _coupons.SelectionChanged += delegate
        {
            if (_coupons.SelectedItem is DataRowView item)
            {
                Show(Reach.Coupons().FirstOrDefault((Coupon c) => c.Id == Db.Int(item["ID"])));
            }
        };
    }

    protected override void OnLoad()
    {
        if (!Reach.Available)
        {
            throw new InventoryException("The database has not been updated yet (update 21). Restart the RetailKey Dine service.");
        }
        Reload();
    }

    /// <summary>
    /// Rebuilds both grids from scratch. Each action calls it after a successful save, so the grids
    /// show what Reach holds, not what was typed.
    /// </summary>
    private void Reload()
    {
        DataTable dataTable = new DataTable();
        dataTable.Columns.Add("ID", typeof(int));
        dataTable.Columns.Add("Code");
        dataTable.Columns.Add("% off", typeof(int));
        dataTable.Columns.Add("Min bill", typeof(decimal));
        dataTable.Columns.Add("From");
        dataTable.Columns.Add("Until");
        dataTable.Columns.Add("Uses left");
        dataTable.Columns.Add("For");
        dataTable.Columns.Add("In use");
        foreach (Coupon item in Reach.Coupons())
        {
            // Uses left: 0 shows "no limit", a negative value "used up", anything else the number
            // (3 shows "3"). For: CustomerId 0 means a general coupon, "once each" or "anyone" by
            // its flag. Otherwise it shows the customer's name, or "one customer" when no such
            // customer is found. Missing From/Until dates show as empty.
            dataTable.Rows.Add(item.Id, item.Code, item.Percent, item.MinBill, item.From?.ToString("dd/MM/yyyy") ?? "", item.To?.ToString("dd/MM/yyyy") ?? "", (item.UsesLeft == 0) ? "no limit" : ((item.UsesLeft < 0) ? "used up" : item.UsesLeft.ToString(global::System.Globalization.CultureInfo.InvariantCulture)), (item.CustomerId == 0) ? (item.OncePerCustomer ? "once each" : "anyone") : (Sales.CustomerById(item.CustomerId)?.Name ?? "one customer"), item.Active ? "yes" : "no");
        }
        _coupons.ItemsSource = dataTable.DefaultView;
        DataTable dataTable2 = new DataTable();
        dataTable2.Columns.Add("Customer");
        dataTable2.Columns.Add("Mobile");
        dataTable2.Columns.Add("Occasion");
        dataTable2.Columns.Add("On");
        dataTable2.Columns.Add("In days", typeof(int));
        // The grid always looks 30 days ahead, whatever number is typed in _days.
        foreach (Occasion item2 in Reach.Upcoming(30))
        {
            dataTable2.Rows.Add(item2.Name, item2.Mobile, item2.Kind, item2.Date.ToString("dd MMM"), item2.InDays);
        }
        _upcoming.ItemsSource = dataTable2.DefaultView;
    }

    /// <summary>
    /// A null coupon leaves the form unchanged. The customer-date and offer fields are never
    /// touched here.
    /// </summary>
    private void Show(Coupon? c)
    {
        if (c != null)
        {
            _id = c.Id;
            _code.Text = c.Code;
            _pct.Text = c.Percent.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            _min.Text = c.MinBill.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture);
            _from.SelectedDate = c.From;
            _to.SelectedDate = c.To;
            // A used-up coupon shows its negative UsesLeft here, so saving it keeps it used up.
            _uses.Text = c.UsesLeft.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
            _once.IsChecked = c.OncePerCustomer;
            _active.IsChecked = c.Active;
        }
    }

    /// <summary>
    /// Puts the coupon fields back to the constructor's defaults. _id is set to 0, so the next Save
    /// sends a coupon with Id 0.
    /// </summary>
    private void New()
    {
        _id = 0;
        _code.Text = (_pct.Text = "");
        _min.Text = (_uses.Text = "0");
        _to.SelectedDate = (_from.SelectedDate = null);
        _once.IsChecked = false;
        _active.IsChecked = true;
    }

    private void Save()
    {
        // Both whole numbers must parse before anything is saved. Parsing is the only check here;
        // the 1-90 range in the label is not tested in this method.
        if (!int.TryParse(_pct.Text.Trim(), out var p) || !int.TryParse(_uses.Text.Trim(), out var c))
        {
            MessageBox.Show(this, "The % and the number of bills are whole numbers.", base.Title);
        }
        else if (Run(delegate
        {
            // The minimum bill is read by Num inside the delegate, so it runs under Run together
            // with SaveCoupon. The code text goes through as typed.
            _id = Reach.SaveCoupon(new Coupon
            {
                Id = _id,
                Code = _code.Text,
                Percent = p,
                MinBill = Num(_min, "Minimum bill"),
                From = _from.SelectedDate,
                To = _to.SelectedDate,
                UsesLeft = c,
                OncePerCustomer = (_once.IsChecked == true),
                Active = (_active.IsChecked == true)
            });
        }, "Saved."))
        {
            Reload();
        }
    }

    private void SaveDates()
    {
        // The mobile is only trimmed before lookup. An unknown number stops here with a message,
        // and Run is never called.
        Customer customer = Sales.CustomerByMobile(_mobile.Text.Trim());
        if (customer == null)
        {
            MessageBox.Show(this, "No customer with this mobile (add them in CUSTOMERS first).", base.Title);
        }
        else if (Run(delegate
        {
            // Empty date pickers pass null for that occasion.
            Reach.SetOccasions(customer.Id, _birthday.SelectedDate, _anniversary.SelectedDate);
        }, "Saved."))
        {
            Reload();
        }
    }

    private void MakeOffers()
    {
        if (!int.TryParse(_days.Text.Trim(), out var n) || !int.TryParse(_offerPct.Text.Trim(), out var p))
        {
            MessageBox.Show(this, "Days and % are whole numbers.", base.Title);
            return;
        }
        // Filled inside the delegate. It is read only when Run returns true. Run gets a null
        // message because the result box below replaces a plain "Saved.".
        List<string> c = null;
        if (Run(delegate
        {
            c = Reach.MakeOccasionCoupons(n, p);
        }, null))
        {
            // Lists the new codes, for example two codes A and B give "2 personal coupon(s): A,
            // B.", followed by a note that depends on Reach.Configured. An empty list gives the
            // "No new offers" text instead.
            MessageBox.Show(this, (c.Count == 0) ? "No new offers (none coming up, or made already)." : $"{c.Count} personal coupon(s): {string.Join(", ", c)}. {(Reach.Configured ? "Their messages are queued in MESSAGES." : "No message provider is set: the messages wait in MESSAGES as NOT CONFIGURED.")}", base.Title);
            Reload();
        }
    }

    /// <summary>
    /// Calls New first, so this always sends _id 0 with "In use" checked, whatever coupon was
    /// loaded. Text values go through Save's own parsing, exactly as if typed.
    /// </summary>
    internal void Coupon(string code, string pct, string min, DateTime? from, DateTime? to, string uses, bool once)
    {
        New();
        _code.Text = code;
        _pct.Text = pct;
        _min.Text = min;
        _from.SelectedDate = from;
        _to.SelectedDate = to;
        _uses.Text = uses;
        _once.IsChecked = once;
        Save();
    }

    /// <summary>
    /// Sets the three date fields, then uses SaveDates' lookup and messages as the button does.
    /// </summary>
    internal void Dates(string mobile, DateTime? birthday, DateTime? anniversary)
    {
        _mobile.Text = mobile;
        _birthday.SelectedDate = birthday;
        _anniversary.SelectedDate = anniversary;
        SaveDates();
    }

    /// <summary>
    /// Days and percent are strings here, so MakeOffers' whole-number check still applies.
    /// </summary>
    internal void Offers(string days, string pct)
    {
        _days.Text = days;
        _offerPct.Text = pct;
        MakeOffers();
    }
}
