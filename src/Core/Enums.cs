/*
 * Declares the enums that the entities store, each member tagged with a Chinese Description for
 * display. Values are written out as numbers, so members can be reordered without changing stored
 * data, but renumbering one changes the meaning of rows already saved.
 */
using System.ComponentModel;

namespace Lanvirex.Core.Enum
{
    /// <summary>条码档案状态</summary>
    public enum BarcodeStatus
    {
        [Description("使用中")] 使用中 = 0,
        [Description("停用")] 停用 = 1,
    }

    /// <summary>条码状态</summary>
    public enum BdBarcodeStatus
    {
        /// <summary>
        /// 0 is the default, so a BdBarcode whose Status is never set is WillBeChecked.
        /// </summary>
        [Description("待检")] WillBeChecked = 0,
        [Description("合格")] Qualified = 1,
        [Description("不合格")] Unqualified = 2,
        [Description("报废")] Scrap = 3,
        [Description("维修工站")] RepairStation = 4,
        [Description("质检")] QualityInspect = 5,
        [Description("返修")] Rework = 6,
        [Description("已使用")] Used = 7,
    }

    /// <summary>单据状态</summary>
    public enum DocumentStatus
    {
        [Description("草稿")] DRAFT = 0,
        [Description("已审核")] Approved = 1,
    }

    /// <summary>保质期单位</summary>
    public enum ExpUnit
    {
        [Description("天")] Day = 0,
        [Description("月")] Month = 1,
        [Description("年")] Year = 2,
    }

    /// <summary>编码规则元素类型</summary>
    public enum ElementType
    {
        /// <summary>
        /// Per the SysCodeRule1008 and SysCodeRule1010 messages, a Const element needs a value, and
        /// a BaseDataProperty element needs both a value field and a property.
        /// </summary>
        [Description("常量")] Const = 0,
        [Description("组织")] OrganizationId = 1,
        [Description("日期")] Date = 2,
        [Description("时间")] Time = 3,
        [Description("文本")] Name = 4,
        [Description("基础资料属性")] BaseDataProperty = 5,
        [Description("流水号")] SerialNumber = 6,
    }

    /// <summary>检验项目绑定类型</summary>
    public enum QmInspectBindType
    {
        [Description("物料")] Material = 0,
        [Description("物料分组")] MaterialGroup = 1,
        [Description("工序")] Oper = 2,
        [Description("物料+工序")] Material_Oper = 3,
    }

    /// <summary>检验业务类型；制令单首检/工序检验与检验桌面的首件检验/工序巡检是同一业务</summary>
    public enum QmInspectBusinessType
    {
        /// <summary>
        /// PrdMiFirst and PrdMiProcess share the numbers of FirstArticle and InProcess, so both
        /// names store and compare equal, and which name ToString gives for 1 or 2 is not fixed. No
        /// member is 0, so default(QmInspectBusinessType) has no name.
        /// </summary>
        [Description("首件检验")] FirstArticle = 1,
        [Description("首件检验")] PrdMiFirst = FirstArticle,
        [Description("工序检验")] InProcess = 2,
        [Description("工序检验")] PrdMiProcess = InProcess,
        [Description("巡检")] PrdMiPatrol = 3,
        [Description("库存抽检")] Inventory = 4,
        [Description("成品检验")] ProductInspect = 5,
        [Description("委外收货检验")] OsReceiveInspect = 6,
        [Description("出货检验")] Shipment = 7,
    }

    /// <summary>检验结果</summary>
    public enum QmInspectResult
    {
        /// <summary>
        /// Qualified is 0, so fields that must tell "no result" from "qualified" are declared
        /// QmInspectResult?.
        /// </summary>
        [Description("合格")] Qualified = 0,
        [Description("不合格")] Unqualified = 1,
    }

    /// <summary>检验处理方法</summary>
    public enum QmInspectHandle
    {
        [Description("接收")] Accept = 0,
        [Description("特采")] Use = 1,
        [Description("报废")] Scrap = 2,
        [Description("返修")] Rework = 3,
        [Description("退供应商")] ReturnSupplier = 4,
        [Description("让步接收")] Concession = 5,
        [Description("进入维修工站")] WorkStation = 6,
    }

    /// <summary>条码维修结果</summary>
    public enum QmBarcodeRepairResult
    {
        [Description("合格")] Qualified = 0,
        [Description("让步接收")] Concession = 1,
        [Description("返修")] Rework = 2,
        [Description("报废")] Scrap = 3,
    }

    /// <summary>条码数量变更方式</summary>
    public enum OpQtyType
    {
        /// <summary>
        /// Replace is the sole member.
        /// </summary>
        [Description("替换")] Replace = 0,
    }
}
