/*
 * Holds one coupon's settings as plain settable properties: a code, a percentage, a minimum bill,
 * an optional From/To window, remaining uses, customer fields, a note and an Active flag that
 * starts true.
 */
using System;

namespace TORRAVIO.Inventory;

public sealed class Coupon
{
    public int Id { get; set; }

    public string Code { get; set; } = "";

    public int Percent { get; set; }

    public decimal MinBill { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    public int UsesLeft { get; set; }

    public bool OncePerCustomer { get; set; }

    public int CustomerId { get; set; }

    public bool Active { get; set; } = true;

    public string Note { get; set; } = "";
}
