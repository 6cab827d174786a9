using System.ComponentModel;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Markup;
using TORRAVIO.Data;
using TORRAVIO.Controls;

namespace TORRAVIO
{
    public partial class frmTableWiseSale : TORRAVIO.Controls.FormWindow, System.Windows.Markup.IComponentConnector
    {
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.13.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                this.lblCustomerName = (System.Windows.Controls.TextBlock)target;
                break;
            case 2:
                this.cmbPrinter = (TORRAVIO.Controls.ComboBoxEx)target;
                break;
            case 3:
                this.btnTakeAwayList = (System.Windows.Controls.Button)target;
                this.btnTakeAwayList.Click += new System.Windows.RoutedEventHandler(this.btnTakeAwayList_Click);
                break;
            case 4:
                this.pnlTable = (System.Windows.Controls.Border)target;
                break;
            case 5:
                this.label4 = (System.Windows.Controls.TextBlock)target;
                break;
            case 6:
                this.dgvtaxDetails = (TORRAVIO.Controls.DataGridView)target;
                break;
            case 7:
                this.pnlTableButtons = (System.Windows.Controls.WrapPanel)target;
                break;
            case 8:
                this.panel1 = (System.Windows.Controls.Grid)target;
                break;
            case 9:
                this.label2 = (System.Windows.Controls.TextBlock)target;
                break;
            case 10:
                this.txtKOT = (System.Windows.Controls.TextBox)target;
                this.txtKOT.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtKOT_TextChanged);
                break;
            case 11:
                this.label5 = (System.Windows.Controls.TextBlock)target;
                break;
            case 12:
                this.cmbwaiter = (TORRAVIO.Controls.ComboBoxEx)target;
                break;
            case 13:
                this.label20 = (System.Windows.Controls.TextBlock)target;
                break;
            case 14:
                this.customername = (System.Windows.Controls.TextBox)target;
                break;
            case 15:
                this.label21 = (System.Windows.Controls.TextBlock)target;
                break;
            case 16:
                this.mobileno = (System.Windows.Controls.TextBox)target;
                break;
            case 17:
                this.label3 = (System.Windows.Controls.TextBlock)target;
                break;
            case 18:
                this.txtdate = (TORRAVIO.Controls.DateTimePicker)target;
                break;
            case 19:
                this.label7 = (System.Windows.Controls.TextBlock)target;
                break;
            case 20:
                this.label1 = (System.Windows.Controls.TextBlock)target;
                break;
            case 21:
                this.dgvPurchase = (TORRAVIO.Controls.DataGridView)target;
                break;
            case 22:
                this.KeyBoard = (TORRAVIO.Controls.TouchKeyboard)target;
                break;
            case 23:
                this.btnCoupon = (System.Windows.Controls.Button)target;
                this.btnCoupon.Click += new System.Windows.RoutedEventHandler(this.btnCoupon_Click);
                break;
            case 24:
                this.btnReddem = (System.Windows.Controls.Button)target;
                this.btnReddem.Click += new System.Windows.RoutedEventHandler(this.btnReddem_Click);
                break;
            case 25:
                this.lblTotalAmount = (System.Windows.Controls.TextBlock)target;
                break;
            case 26:
                this.txtTotalAMount = (System.Windows.Controls.TextBox)target;
                break;
            case 27:
                this.label26 = (System.Windows.Controls.TextBlock)target;
                break;
            case 28:
                this.txtdisper = (System.Windows.Controls.TextBox)target;
                this.txtdisper.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtdisper_TextChanged);
                break;
            case 29:
                this.label30 = (System.Windows.Controls.TextBlock)target;
                break;
            case 30:
                this.txtdisamt = (System.Windows.Controls.TextBox)target;
                break;
            case 31:
                this.label6 = (System.Windows.Controls.TextBlock)target;
                break;
            case 32:
                this.GSTAMT = (System.Windows.Controls.TextBox)target;
                break;
            case 33:
                this.label27 = (System.Windows.Controls.TextBlock)target;
                break;
            case 34:
                this.VATAMOUNT = (System.Windows.Controls.TextBox)target;
                break;
            case 35:
                this.label24 = (System.Windows.Controls.TextBlock)target;
                break;
            case 36:
                this.SERV = (System.Windows.Controls.TextBox)target;
                this.SERV.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SERV_TextChanged);
                break;
            case 37:
                this.label25 = (System.Windows.Controls.TextBlock)target;
                break;
            case 38:
                this.servgst = (System.Windows.Controls.TextBox)target;
                break;
            case 39:
                this.label13 = (System.Windows.Controls.TextBlock)target;
                break;
            case 40:
                this.txtRedemPoint = (System.Windows.Controls.TextBox)target;
                break;
            case 41:
                this.label8 = (System.Windows.Controls.TextBlock)target;
                break;
            case 42:
                this.txtPointsAmount = (System.Windows.Controls.TextBox)target;
                break;
            case 43:
                this.label9 = (System.Windows.Controls.TextBlock)target;
                break;
            case 44:
                this.txtamt = (System.Windows.Controls.TextBox)target;
                break;
            case 45:
                this.btnCash = (System.Windows.Controls.Button)target;
                this.btnCash.Click += new System.Windows.RoutedEventHandler(this.btnCash_Click);
                break;
            case 46:
                this.btnCreditcard = (System.Windows.Controls.Button)target;
                this.btnCreditcard.Click += new System.Windows.RoutedEventHandler(this.btnCreditcard_Click);
                break;
            case 47:
                this.CREDITB = (System.Windows.Controls.Button)target;
                this.CREDITB.Click += new System.Windows.RoutedEventHandler(this.CREDITB_Click);
                break;
            case 48:
                this.CHQE = (System.Windows.Controls.Button)target;
                this.CHQE.Click += new System.Windows.RoutedEventHandler(this.CHQE_Click);
                break;
            case 49:
                this.btnUpi = (System.Windows.Controls.Button)target;
                this.btnUpi.Click += new System.Windows.RoutedEventHandler(this.btnUpi_Click);
                break;
            case 50:
                this.btnSplit = (System.Windows.Controls.Button)target;
                this.btnSplit.Click += new System.Windows.RoutedEventHandler(this.btnSplit_Click);
                break;
            case 51:
                this.CREDITBOX = (System.Windows.Controls.Border)target;
                break;
            case 52:
                this.lblCardName = (System.Windows.Controls.TextBlock)target;
                break;
            case 53:
                this.txtCardNo = (System.Windows.Controls.TextBox)target;
                this.txtCardNo.LostFocus += new System.Windows.RoutedEventHandler(this.txtCardNo_Leave);
                break;
            case 54:
                this.lblCardAmount = (System.Windows.Controls.TextBlock)target;
                break;
            case 55:
                this.txtCardAmount = (System.Windows.Controls.TextBox)target;
                this.txtCardAmount.LostFocus += new System.Windows.RoutedEventHandler(this.txtCardAmount_Leave);
                break;
            case 56:
                this.CHEQUEBOX = (System.Windows.Controls.Border)target;
                break;
            case 57:
                this.label22 = (System.Windows.Controls.TextBlock)target;
                break;
            case 58:
                this.bankname = (System.Windows.Controls.TextBox)target;
                break;
            case 59:
                this.label23 = (System.Windows.Controls.TextBlock)target;
                break;
            case 60:
                this.chqueno = (System.Windows.Controls.TextBox)target;
                this.chqueno.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.chqueno_TextChanged);
                break;
            case 61:
                this.btnSave = (System.Windows.Controls.Button)target;
                this.btnSave.Click += new System.Windows.RoutedEventHandler(this.btnSave_Click);
                break;
            case 62:
                this.button3 = (System.Windows.Controls.Button)target;
                this.button3.Click += new System.Windows.RoutedEventHandler(this.button3_Click);
                break;
            case 63:
                this.btnview = (System.Windows.Controls.Button)target;
                this.btnview.Click += new System.Windows.RoutedEventHandler(this.btnview_Click);
                break;
            case 64:
                this.btnRefresh = (System.Windows.Controls.Button)target;
                this.btnRefresh.Click += new System.Windows.RoutedEventHandler(this.btnRefresh_Click);
                break;
            case 65:
                this.btnClose = (System.Windows.Controls.Button)target;
                this.btnClose.Click += new System.Windows.RoutedEventHandler(this.btnClose_Click);
                break;
            case 66:
                this.pnlkotdetails = (System.Windows.Controls.Grid)target;
                break;
            case 67:
                this.label10 = (System.Windows.Controls.TextBlock)target;
                break;
            case 68:
                this.chkTableWise = (System.Windows.Controls.CheckBox)target;
                break;
            case 69:
                this.chkTakeAway = (System.Windows.Controls.CheckBox)target;
                break;
            case 70:
                this.button1 = (System.Windows.Controls.Button)target;
                this.button1.Click += new System.Windows.RoutedEventHandler(this.button1_Click);
                break;
            case 71:
                this.dgvKotdetails = (TORRAVIO.Controls.DataGridView)target;
                break;
            case 72:
                this.pnlCustomerdata = (System.Windows.Controls.Grid)target;
                break;
            case 73:
                this.tableLayoutPanel1 = (System.Windows.Controls.Border)target;
                break;
            case 74:
                this.panel5 = (System.Windows.Controls.Grid)target;
                break;
            case 75:
                this.btnHide = (System.Windows.Controls.Button)target;
                this.btnHide.Click += new System.Windows.RoutedEventHandler(this.btnHide_Click);
                break;
            case 76:
                this.panel2 = (System.Windows.Controls.StackPanel)target;
                break;
            case 77:
                this.label11 = (System.Windows.Controls.TextBlock)target;
                break;
            case 78:
                this.txtFilter = (System.Windows.Controls.TextBox)target;
                this.txtFilter.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.txtFilter_TextChanged);
                break;
            case 79:
                this.chkByName = (System.Windows.Controls.CheckBox)target;
                break;
            case 80:
                this.chkContactNo = (System.Windows.Controls.CheckBox)target;
                break;
            case 81:
                this.panel3 = (System.Windows.Controls.Border)target;
                break;
            case 82:
                this.dataGridView1 = (TORRAVIO.Controls.DataGridView)target;
                break;
            case 83:
                this.btnEdit = (TORRAVIO.Controls.DataGridViewButtonColumn)target;
                break;
            case 84:
                this.pnlRedemCoupon = (System.Windows.Controls.Grid)target;
                break;
            case 85:
                this.tableLayoutPanel2 = (System.Windows.Controls.Border)target;
                break;
            case 86:
                this.tabControl1 = (System.Windows.Controls.TabControl)target;
                break;
            case 87:
                this.tabPage1 = (System.Windows.Controls.TabItem)target;
                break;
            case 88:
                this.tableLayoutPanel3 = (System.Windows.Controls.StackPanel)target;
                break;
            case 89:
                this.lblHeader = (System.Windows.Controls.TextBlock)target;
                break;
            case 90:
                this.btnCloseCoupon = (System.Windows.Controls.Button)target;
                this.btnCloseCoupon.Click += new System.Windows.RoutedEventHandler(this.btnCloseCoupon_Click);
                break;
            case 91:
                this.panel6 = (System.Windows.Controls.Grid)target;
                break;
            case 92:
                this.label12 = (System.Windows.Controls.TextBlock)target;
                break;
            case 93:
                this.txtMobileNumber = (System.Windows.Controls.TextBox)target;
                break;
            case 94:
                this.btnSearch = (System.Windows.Controls.Button)target;
                this.btnSearch.Click += new System.Windows.RoutedEventHandler(this.btnSearch_Click);
                break;
            case 95:
                this.tabPage2 = (System.Windows.Controls.TabItem)target;
                break;
            case 96:
                this.label14 = (System.Windows.Controls.TextBlock)target;
                break;
            case 97:
                this.btnCountinue = (System.Windows.Controls.Button)target;
                this.btnCountinue.Click += new System.Windows.RoutedEventHandler(this.button2_Click);
                break;
            case 98:
                this.groupBox1 = (System.Windows.Controls.Border)target;
                break;
            case 99:
                this.label16 = (System.Windows.Controls.TextBlock)target;
                break;
            case 100:
                this.textBox1 = (System.Windows.Controls.TextBox)target;
                break;
            case 101:
                this.label17 = (System.Windows.Controls.TextBlock)target;
                break;
            case 102:
                this.textBox2 = (System.Windows.Controls.TextBox)target;
                this.textBox2.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.textBox2_TextChanged);
                break;
            case 103:
                this.label15 = (System.Windows.Controls.TextBlock)target;
                break;
            case 104:
                this.txtPreviousPoints = (System.Windows.Controls.TextBox)target;
                break;
            case 105:
                this.lblAvailPoints = (System.Windows.Controls.TextBlock)target;
                break;
            case 106:
                this.txtAmountofPoints = (System.Windows.Controls.TextBox)target;
                break;
            case 107:
                this.btnSelect = (System.Windows.Controls.Button)target;
                this.btnSelect.Click += new System.Windows.RoutedEventHandler(this.btnSelect_Click);
                break;
            case 108:
                this.dgvCustomerDetails = (TORRAVIO.Controls.DataGridView)target;
                break;
            case 109:
                this.tabPage3 = (System.Windows.Controls.TabItem)target;
                break;
            case 110:
                this.label19 = (System.Windows.Controls.TextBlock)target;
                break;
            case 111:
                this.button2 = (System.Windows.Controls.Button)target;
                this.button2.Click += new System.Windows.RoutedEventHandler(this.button2_Click_1);
                break;
            case 112:
                this.label18 = (System.Windows.Controls.TextBlock)target;
                break;
            case 113:
                this.txtCustomerName = (System.Windows.Controls.TextBox)target;
                break;
            case 114:
                this.btnSaveCst = (System.Windows.Controls.Button)target;
                this.btnSaveCst.Click += new System.Windows.RoutedEventHandler(this.btnSaveCst_Click);
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
