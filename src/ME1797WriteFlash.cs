/*
 * Holds the loaded firmware image and the task id tagging write sequences.
 */
using System;
using System.Windows.Forms;

namespace ME1797
{
    public partial class ME1797 : Form
    {
        private byte[] fwData;

        // Строки-ключи для задачи WRSEQ
        const String WRSEQ = "WRSEQ";
    }
}
