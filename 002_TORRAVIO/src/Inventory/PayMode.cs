namespace TORRAVIO.Inventory
{
    /// <summary>The payment mode codes a bill stores in PaymentMode and tblBillPayment.PayMode.</summary>
    public enum PayMode { Cash = 0, Card = 1, Credit = 2, Cheque = 3, Upi = 4, Split = 5, Other = 6 }

    /// <summary>The kinds of tblTranMaster row.</summary>
    public enum TranType { Kot = 1, Counter = 2, Table = 3, Complimentary = 4 }

    /// <summary>The Status of a tblTranMaster row, as the SQL text takes it.</summary>
    public static class TranStatus
    {
        public const int Active = 0;
    }
}
