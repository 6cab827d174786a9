/*
 * Direct-sale form variant whose constructor passes zeros to its base and sets OrderType to QSR.
 */
using System.Windows;
using System.Windows.Controls;

namespace TORRAVIO
{
    public class frmQsrSale : frmDirectSale
    {
       public frmQsrSale()
            :base(0,0)
       {
         OrderType = "QSR";
    }
}
}
