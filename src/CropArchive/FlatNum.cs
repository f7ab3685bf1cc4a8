/*
 * A NumericUpDown that ignores the mouse wheel and, on every layout pass, lays a white panel over
 * the spin arrows while arrow keys still step the value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CropArchive
{
    // 数字输入：禁用滚轮调值；用白色面板遮住原生上下箭头
    public class FlatNum : NumericUpDown
    {
        Panel _cover = null;

        protected override void OnMouseWheel(MouseEventArgs e) { /* 禁用滚轮，避免误触改数值 */ }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Created once on the first layout; later passes only move and resize it, e.g. width
            // 80 puts it at x 63.
            if (_cover == null)
            {
                _cover = new Panel();
                _cover.BackColor = Color.White;
                Controls.Add(_cover);
            }
            // 遮住原生上下箭头（保留键盘 ↑↓ 增减，只去掉箭头按钮外观）
            _cover.Bounds = new Rectangle(Math.Max(2, ClientSize.Width - 17), 1, 15, Math.Max(6, ClientSize.Height - 3));
            _cover.BringToFront();
        }
    }
}
