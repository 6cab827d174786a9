/*
 * Immutable record of customer contact details with an occasion kind, date and InDays count.
 */
using System;

namespace TORRAVIO.Inventory;

public sealed record Occasion(int CustomerId, string Name, string Mobile, string Kind, DateTime Date, int InDays);
