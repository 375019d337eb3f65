// A plain Windows Forms window in place of the DevExpress form, which is not to be had:
// while it is open it runs ApiServerClass.
using System;
using System.Windows.Forms;
using TorlaRia.Service;

namespace TorlaRia.Forms
{
    public class XtraForm1 : Form
    {
        private ApiServerClass ApiServerClass_ = new ApiServerClass();

        public XtraForm1()
        {
            Text = GlobalClass.readservisname;
            Load += XtraForm1_Load;
            FormClosed += XtraForm1_FormClosed;
        }

        private void XtraForm1_Load(object sender, EventArgs e)
        {
            ApiServerClass_.Start();
        }

        private void XtraForm1_FormClosed(object sender, FormClosedEventArgs e)
        {
            ApiServerClass_.Stop();
        }
    }
}
