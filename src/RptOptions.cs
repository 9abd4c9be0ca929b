/*
 * Holds report editor and display preferences: font, sheet count, cursor movement, paste and drag
 * behavior, scroll bars, grid and label visibility, and formula cell coloring. Each setting is a
 * private field behind a public property that reads and writes it without validation. Any value,
 * such as a negative sheet count, is stored as given. The constructor fills in the defaults.
 */
using System;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.App.KDSService
{
    /// <summary>
    /// 报表选项
    /// </summary>
    public class RptOptions
    {
        #region 字段
        /// <summary>
        /// Backing fields, one per property below; the constructor sets their defaults.
        /// </summary>
        private string strFontName;
        private float fFontSize;
        private int iSheetCount;
        private bool blnMoveAfterEnter;
        private int iMoveDirectionIndex;
        private bool blnAllowDragCell;
        private bool blnWarnBeforeCover;
        private bool blnUnChangeItemCell;
        private bool blnCopyCell;
        private bool blnIncreaseSeq;
        private bool blnShowFormulaParam;
        private bool blnShowHScrollBar;
        private bool blnShowVScrollBar;
        private bool blnShowZero;
        private bool blnShowGridLine;
        private bool blnShowRowLabel;
        private bool blnShowColumnLabel;
        private bool blnShowSheetLabel;
        private bool blnShowCellFormulaBackColor;
        private int cellFormulaBackColor;
        /// <summary>
        /// Not set in the constructor, so it starts as false.
        /// </summary>
        private bool blnDynamicRptHideEmptyRow;
        #endregion
        #region 构造

        /// <summary>
        /// Defaults: a font name loaded by resource id at size 11, and three sheets. Enter moves
        /// the cursor, with direction index 1. Dragging is allowed and a prompt appears before a
        /// paste overwrites cells. Copying between cells is off and selection accumulation is on.
        /// The parameter screen is off. Both scroll bars, zero values, grid lines and all labels
        /// are shown. Formula background coloring is off, with color 0.
        /// </summary>
        public RptOptions()
        {
            strFontName = ResManager.LoadKDString("宋体", "002417030020190", SubSystemType.KDS, new object[0]);
            fFontSize = 11;
            iSheetCount = 3;
            blnMoveAfterEnter = true;
            iMoveDirectionIndex = 1;
            blnAllowDragCell = true;
            blnWarnBeforeCover = true;
            blnUnChangeItemCell = false;
            blnCopyCell = false;
            blnIncreaseSeq = true;
            blnShowFormulaParam = false;
            blnShowHScrollBar = true;
            blnShowVScrollBar = true;
            blnShowZero = true;
            blnShowGridLine = true;
            blnShowRowLabel = true;
            blnShowColumnLabel = true;
            blnShowSheetLabel = true;
            blnShowCellFormulaBackColor = false;
            // Read as a packed ARGB value, 0 has every channel at zero, alpha included.
            cellFormulaBackColor = 0;
        }
        #endregion

        #region 属性
        /// <summary>
        /// 字体名称
        /// </summary>
        public String FontName
        {
            // Any string is accepted, an empty or null name included.
            get { return strFontName; }
            set { strFontName = value; }
        }
        /// <summary>
        /// 字体大小
        /// </summary>
        public float FontSize
        {
            // Stored as a float, so fractional sizes such as 10.5 are kept.
            get { return fFontSize; }
            set { fFontSize = value; }
        }
        /// <summary>
        /// 表页数
        /// </summary>
        public int SheetCount
        {
            // Default 3; zero or negative values are stored unchanged.
            get { return iSheetCount; }
            set { iSheetCount = value; }
        }
        /// <summary>
        /// 通过键盘回车光标移动
        /// </summary>
        public bool MoveAfterEnter
        {
            // True by default. The setter only stores the value and does not touch
            // MoveDirectionIndex.
            get { return blnMoveAfterEnter; }
            set
            {
                blnMoveAfterEnter = value;
            }
        }
        /// <summary>
        /// 光标移动方向
        /// </summary>
        public int MoveDirectionIndex
        {
            // Default 1; a plain int with no range check.
            get { return iMoveDirectionIndex; }
            set { iMoveDirectionIndex = value; }
        }
        /// <summary>
        /// 支持单元格拖拽
        /// </summary>
        public bool AllowDragCell
        {
            get { return blnAllowDragCell; }
            set { blnAllowDragCell = value; }
        }
        /// <summary>
        /// 粘贴覆盖时询问
        /// </summary>
        public bool WarnBeforeCover
        {
            get { return blnWarnBeforeCover; }
            set { blnWarnBeforeCover = value; }
        }
        /// <summary>
        /// 公式/科目单元格不能粘贴
        /// </summary>
        public bool UnChangeItemCell
        {
            // False by default, which leaves the restriction in its summary off.
            get { return blnUnChangeItemCell; }
            set { blnUnChangeItemCell = value; }
        }
        /// <summary>
        /// 非报表系统剪贴板内容时，单元格之间的数据传递
        /// </summary>
        public bool CopyCell
        {
            get { return blnCopyCell; }
            set { blnCopyCell = value; }
        }
        /// <summary>
        /// 选区累计
        /// </summary>
        public bool IncreaseSeq
        {
            get { return blnIncreaseSeq; }
            set { blnIncreaseSeq = value; }
        }
        /// <summary>
        /// 重算时显示公式参数计算中界面
        /// </summary>
        public bool ShowFormulaParamWhenCalculate
        {
            // Backed by blnShowFormulaParam; the property name differs from the field name.
            get { return blnShowFormulaParam; }
            set { blnShowFormulaParam = value; }
        }
        /// <summary>
        /// 显示水平滚动条
        /// </summary>
        public bool ShowHScrollBar
        {
            get { return blnShowHScrollBar; }
            set { blnShowHScrollBar = value; }
        }
        /// <summary>
        /// 显示垂直滚动条
        /// </summary>
        public bool ShowVScrollBar
        {
            get { return blnShowVScrollBar; }
            set { blnShowVScrollBar = value; }
        }
        /// <summary>
        /// 显示零值
        /// </summary>
        public bool ShowZero
        {
            get { return blnShowZero; }
            set { blnShowZero = value; }
        }
        /// <summary>
        /// 显示网格线
        /// </summary>
        public bool ShowGridLine
        {
            get { return blnShowGridLine; }
            set { blnShowGridLine = value; }
        }
        /// <summary>
        /// 显示行标头
        /// </summary>
        public bool ShowRowLabel
        {
            get { return blnShowRowLabel; }
            set { blnShowRowLabel = value; }
        }
        /// <summary>
        /// 显示列表头
        /// </summary>
        public bool ShowColumnLabel
        {
            get { return blnShowColumnLabel; }
            set { blnShowColumnLabel = value; }
        }
        /// <summary>
        /// 显示表页标签页
        /// </summary>
        public bool ShowSheetLabel
        {
            get { return blnShowSheetLabel; }
            set { blnShowSheetLabel = value; }
        }
        /// <summary>
        /// 公式单元格显示公式背景色
        /// </summary>
        public bool ShowCellFormulaBackColor
        {
            get { return blnShowCellFormulaBackColor; }
            set { blnShowCellFormulaBackColor = value; }
        }
        /// <summary>
        /// 公式背景色值
        /// </summary>
        public int FormulaBackColorToARGB
        {
            // A separate field from ShowCellFormulaBackColor, so setting the color does not turn
            // coloring on.
            get { return cellFormulaBackColor; }
            set { cellFormulaBackColor = value; }
        }

        /// <summary>
        /// 动态表不显示空白行
        /// </summary>
        public bool DynamicRptHideEmptyRow
        {
            // Default false, from the field's initial value.
            get { return blnDynamicRptHideEmptyRow; }
            set { blnDynamicRptHideEmptyRow = value; }
        }
        #endregion
    }
}
