/*
 * Declares Furion error codes whose ErrorCodeItemMetadata text is the message template; {0}, {1}
 * and {2} are filled from the arguments given when the error is raised. Members have implicit
 * values counted from 0 in declaration order, so inserting one renumbers every member after it.
 */
using Furion.FriendlyException;

namespace Lanvirex.Application.ErrorCodes
{
    public enum BarErrorCode
    {
        [ErrorCodeItemMetadata("参数 {0} 不能为空")] BarBarcode1000,
        [ErrorCodeItemMetadata("物料[{0}]启用批号管理，批号不能为空")] BarBarcode1001,
        [ErrorCodeItemMetadata("物料[{0}]启用保质期管理，生产日期和到期日期不能同时为空")] BarBarcode1002,
        [ErrorCodeItemMetadata("条码不能为空")] BarBarcode1004,
        [ErrorCodeItemMetadata("物料[{0}]未启用批号管理，不能录入批号")] BarBarcode1009,
        [ErrorCodeItemMetadata("物料[{0}]未启用保质期管理，不能录入生产日期或到期日期")] BarBarcode1010,
    }

    public enum QmErrorCode
    {
        [ErrorCodeItemMetadata("检验单[{0}]检验结果不能为空")] QmInspect1000,
        [ErrorCodeItemMetadata("检验单[{0}]检验数量不等于合格数与不合格数之和")] QmInspect1002,
    }

    public enum SysErrorCode
    {
        [ErrorCodeItemMetadata("编码规则Id[{0}]不存在")] SysCodeRule1000,
        /// <summary>
        /// {0} is the rule, {1} the entity it applies to, and {2} the entity it was used for.
        /// </summary>
        [ErrorCodeItemMetadata("编码规则[{0}]适用于[{1}]，不能用于[{2}]")] SysCodeRule1001,
        [ErrorCodeItemMetadata("编码规则[{0}]：[{1}]不存在属性[{2}]")] SysCodeRule1002,
        [ErrorCodeItemMetadata("编码规则[{0}]：[{1}]不是数据实体")] SysCodeRule1003,
        [ErrorCodeItemMetadata("编码规则[{0}]：[{1}]的属性[{2}]不是导航属性")] SysCodeRule1004,
        /// <summary>
        /// The 第{0}行 messages take as {0} the row of the rule's element list.
        /// </summary>
        [ErrorCodeItemMetadata("第{0}行：常量不能作为流水号依据")] SysCodeRule1005,
        [ErrorCodeItemMetadata("第{0}行：流水号不能作为流水号依据")] SysCodeRule1006,
        [ErrorCodeItemMetadata("编码规则[{0}]不存在")] SysCodeRule1007,
        [ErrorCodeItemMetadata("第{0}行：常量不能为空")] SysCodeRule1008,
        [ErrorCodeItemMetadata("第{0}行：{1}必须指定取值字段")] SysCodeRule1009,
        [ErrorCodeItemMetadata("第{0}行：基础资料属性必须指定取值字段和属性")] SysCodeRule1010,
        [ErrorCodeItemMetadata("第{0}行：流水号步长必须大于0")] SysCodeRule1011,
        [ErrorCodeItemMetadata("编码规则只能有一个流水号")] SysCodeRule1012,
    }

    public enum BaseErrorCode
    {
        [ErrorCodeItemMetadata("编码[{0}]已存在，不能新增")] BaseBd1002,
        [ErrorCodeItemMetadata("编码[{0}]已存在，不能修改")] BaseBd1003,
    }
}
