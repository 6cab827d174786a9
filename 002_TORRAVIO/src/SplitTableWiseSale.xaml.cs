/*
 * A split-bill window that can close itself or replace itself with a fresh modal copy of itself.
 * The load, paint and second-button handlers are empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using TORRAVIO.Controls;
using TORRAVIO.Data;

namespace TORRAVIO
{
    public partial class Splitbill : TORRAVIO.Controls.FormWindow
    {
        private TORRAVIO.Data.OleDbCommand Cmd;
        private TORRAVIO.Data.OleDbDataAdapter da;
        private ClsUtility Util;
        private System.Data.DataTable dt;
        private TORRAVIO.Data.OleDbTransaction tran;
        int iSelectCustomer;
        int IselectedColoumn;
        int iSeleDelivary;
        string supdateStatus;
        int irowsIndex;
        string sCustomerno;

        public Splitbill()
        {
            // Util is created before InitializeComponent, so it already exists when any handler
            // wired up from the markup runs.
            Util = new ClsUtility();
            InitializeComponent();
        }
        private void Splitbill_Load(object sender, RoutedEventArgs e)
        {
          
        }

        private void panel2_Paint(object sender, EventArgs e)
        {

        }

        public void refresh()
        {
            this.Close();
            // A new instance is built instead of clearing fields, so every field starts from its
            // default. ShowDialog blocks this call until the new window closes.
            Splitbill frm1 = new Splitbill();
            frm1.ShowDialog();
        }
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Dispose();
            this.Close();
        }
        public void RefreshPage()
        {
            // Unlike refresh, this calls Dispose before closing and reopening.
            Dispose();
            this.Close();
            Splitbill s = new Splitbill();
            s.ShowDialog();
        }
        private void button2_Click(object sender, EventArgs e)
        {

        }
    }
}
