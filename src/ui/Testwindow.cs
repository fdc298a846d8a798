/*
 * A small form whose Shutdown button calls View.do_exit and then closes the window.
 */
namespace balls.ui {
    public partial class Testwindow : System.Windows.Forms.Form {
        public Testwindow() {
            InitializeComponent();
        }
        private void button1_Click(object sender, System.EventArgs e) {
            View.do_exit();
            Close();
        }
    }
}
