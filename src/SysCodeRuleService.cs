/*
 * Manages numbering rules and builds codes from them. Lookups and grid settings list enabled
 * rules, and add and update reject duplicate numbers and invalid entries. Generation orders a
 * rule's entries by Seq, formats each CodeElement entry's value from a constant, a record
 * property, a linked master row or a serial number, and joins them into one code. Serial numbers
 * come from a SysCodeRuleSerial counter row keyed by rule, tenant and the joined CodeOnlyBy
 * values, raised inside a unit of work. Batches reserve one block of numbers per key. Preview uses
 * sample values and leaves every counter untouched.
 */
using Admin.NET.Core;
using Furion;
using Furion.DependencyInjection;
using Furion.DynamicApiController;
using Mapster;
using SqlSugar;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using System.Text;
using Furion.FriendlyException;
using Lanvirex.Core.Entity;
using Lanvirex.Core.Extension;
using System.Text.RegularExpressions;
using Lanvirex.Application.ErrorCodes;
using Lanvirex.Application.Model;
using Lanvirex.Core.Enum;

namespace Lanvirex.Application
{
    /// <summary>
    /// 编码规则服务
    /// </summary>
    [ApiDescriptionSettings("默认业务分组", Name = "SysCodeRule", Order = 100)]
    public class SysCodeRuleService : BaseBdService<SysCodeRule, SysCodeRuleLookupInput, LookupOutput>, IDynamicApiController, ITransient, IPrivateDependency
    {
        /// <summary>
        /// Counter rows, one per rule, grouping value and tenant, that GetSerialNumberValue and the
        /// batch path raise or insert.
        /// </summary>
        private readonly SqlSugarRepository<SysCodeRuleSerial> _serialRep;
        /// <summary>
        /// Holds linked master-data rows read by GetRefDataBaseDataPropValue for ten seconds, keyed
        /// by tenant, target entity type and foreign key.
        /// </summary>
        private readonly IMemoryCache _memoryCache;


        #region 增删改查
        /// <summary>
        /// Returns null when there is no current user. Otherwise it converts the TenantId claim,
        /// and a missing claim gives 0 because Convert.ToInt64 of a null string returns 0. Callers
        /// that store counters turn a null result into 0 as well.
        /// </summary>
        private long? GetTenantId()
        {
            if (App.User == null)
                return null;
            else
                return Convert.ToInt64(App.User.FindFirst("TenantId")?.Value);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="serviceProvider"></param>
        /// <param name="rep"></param>
        /// <param name="serialRep"></param>
        /// <param name="memoryCache"></param>
        public SysCodeRuleService(IServiceProvider serviceProvider,
                                SqlSugarRepository<SysCodeRule> rep,
                                SqlSugarRepository<SysCodeRuleSerial> serialRep,
                                IMemoryCache memoryCache)
            : base(serviceProvider, rep)
        {
            this._serialRep = serialRep;
            this._memoryCache = memoryCache;
        }

        /// <summary>
        /// 重载根据字段类型替换为固定选项列表
        /// </summary>
        /// <returns></returns>
        protected override List<ListColumn> GetCustomQueryListColumns(IDictionary<string, QueryColumnInfo> columnInfos)
        {
            // Starts from the base columns; the First call below throws if none of them is named
            // EntityName.
            List<ListColumn> retColumns = base.GetCustomQueryListColumns(columnInfos);
            // 实体名称
            ListColumn entityNameCol = retColumns.First(u => u.FieldName == "EntityName");
            // Fills the EntityName options with every entity from SysEntityService, shown as
            // "[EntityName]Description". The async list is waited on synchronously because this
            // override is synchronous.
            List<SysEntityOutput> sysEntityList = ServiceProvider.GetService<SysEntityService>().ListAsync().GetAwaiter().GetResult();
            entityNameCol.Options = sysEntityList.Select(u => new SelectOption { Value = u.EntityName, Title = "[" + u.EntityName + "]" + u.Description }).ToList();
            return retColumns;
        }

        /// <summary>
        /// 重载系统搜索列字段
        /// </summary>
        /// <returns></returns>
        protected override List<LiteSearchColumn> GetCustomQueryDefaultSearchColumns(IDictionary<string, QueryColumnInfo> columnInfos)
        {
            // Default search bar: fuzzy match on Number and Name, exact match on EntityName picked
            // from the options built above.
            return new List<LiteSearchColumn>
            {
                new() {
                    FieldName = "Number", Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input
                },
                new() {
                    FieldName = "EntityName", Op = DataQueryOp.Equals, InputCtrl = InputCtrlType.Select
                },
                new() {
                    FieldName = "Name", Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input
                },
            };
        }

        /// <summary>
        /// 重设默认返回列
        /// </summary>
        /// <returns></returns>
        protected override List<string> GetCustomQueryDefaultFieldNames(IDictionary<string, QueryColumnInfo> columnInfos)
        {
            // Columns shown when the user has not chosen any.
            return new List<string>
            {
                "Number",
                "Name",
                "IsForbid",
                "EntityName",
                "Description",
                "CreateTime",
                "CreateUserName",
            };
        }

        /// <summary>
        /// 新增前校验编码唯一及编码规则有效性
        /// </summary>
        /// <param name="entity"></param>
        protected override void OnBeforeAdd(SysCodeRule entity)
        {
            base.OnBeforeAdd(entity);
            // Number must be unique among other rules; excluding the entity's own Id keeps a
            // record from clashing with itself.
            if (Rep.IsAny(u => u.Number == entity.Number && u.Id != entity.Id))
                throw Oops.Bah(BaseErrorCode.BaseBd1002, entity.Number);

            // Runs the same entry checks that generation runs, so a stored rule can be generated
            // from.
            EntriesDataValidate(entity.Entries);
        }

        /// <summary>
        /// 修改前校验编码唯一及编码规则有效性
        /// </summary>
        /// <param name="entity"></param>
        protected override void OnBeforeUpdate(SysCodeRule entity)
        {
            base.OnBeforeUpdate(entity);
            // Same uniqueness rule as on add, reported with the update error code.
            if (Rep.IsAny(u => u.Number == entity.Number && u.Id != entity.Id))
                throw Oops.Bah(BaseErrorCode.BaseBd1003, entity.Number);

            EntriesDataValidate(entity.Entries);
        }

        /// <summary>
        /// 查找查询（仅未禁用的编码规则，按条码或实体名称过滤）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public override async Task<SqlSugarPagedList<LookupOutput>> LookupQueryAsync(SysCodeRuleLookupInput input)
        {
            // Only enabled rules match. With IsBarcodeCodeRule set only BarBarcode rules match;
            // otherwise an empty EntityName shows every non-barcode rule and a given one filters
            // to that entity. Keyword matches number or name, while Number and Name narrow the
            // result further. Id is the default sort field, then the result is paged.
            return await Rep.AsQueryable()
                .Where(u => u.IsForbid == false)
                .WhereIF(input.IsBarcodeCodeRule, u => u.EntityName == "BarBarcode")
                .WhereIF(!input.IsBarcodeCodeRule && string.IsNullOrEmpty(input.EntityName), u => u.EntityName != "BarBarcode")
                .WhereIF(!input.IsBarcodeCodeRule && !string.IsNullOrEmpty(input.EntityName), u => u.EntityName == input.EntityName)
                .WhereIF(!string.IsNullOrEmpty(input.Keyword), u => u.Number.Contains(input.Keyword) || u.Name.Contains(input.Keyword))
                .WhereIF(!string.IsNullOrEmpty(input.Number), u => u.Number.Contains(input.Number))
                .WhereIF(!string.IsNullOrEmpty(input.Name), u => u.Name.Contains(input.Name))
                .OrderBuilder(input, "", "Id", true)
                .Select(u => new LookupOutput(), true)
                .ToPagedListAsync(input.Page, input.PageSize);
        }

        #endregion 增删改查

        #region 动态编码类

        /// <summary>
        /// 示例编码生成（仅仅示例，非真实）
        /// </summary>
        /// <param name="codeRule"></param>
        /// <returns></returns>
        [HttpPost("generateNoExample")]
        public async Task<string> GenerateNoExampleAsync([FromBody] SysCodeRule codeRule)
        {
            // isExample true fills every entry with sample values and reads or writes no counter
            // row, so the returned code is not reserved and a later real call may give a different
            // number.
            return (await GenerateNoReturnInfoAsync(codeRule, null, true)).GenerateNo;
        }

        /// <summary>
        /// 根据编码规则生成编码
        /// </summary>
        /// <param name="codeRuleId">编码规则ID</param>
        /// <param name="refData">引用数据</param>
        /// <returns></returns>
        [NonAction]
        public async Task<string> GenerateNoAsync(long codeRuleId, object? refData)
        {
            // Returns only the code string; the GenerateNoReturnInfoAsync overloads also expose
            // the serial number and the rule used.
            return (await GenerateNoReturnInfoAsync(codeRuleId, refData)).GenerateNo;
        }

        /// <summary>
        /// 根据编码规则生成编码
        /// </summary>
        /// <param name="codeRuleNumber">编码规则编码</param>
        /// <param name="refData">引用数据</param>
        /// <returns></returns>
        [NonAction]
        public async Task<string> GenerateNoAsync(string codeRuleNumber, object? refData)
        {
            return (await GenerateNoReturnInfoAsync(codeRuleNumber, refData)).GenerateNo;
        }

        /// <summary>
        /// 根据编码规则生成编码
        /// </summary>
        /// <param name="codeRule"></param>
        /// <param name="refData">引用数据</param>
        /// <returns></returns>
        [NonAction]
        public async Task<string> GenerateNoAsync(SysCodeRule codeRule, object? refData)
        {
            return (await GenerateNoReturnInfoAsync(codeRule, refData, false)).GenerateNo;
        }

        /// <summary>
        /// 返回完整编码生成信息，根据编码规则生成编码
        /// </summary>
        /// <param name="codeRuleId"></param>
        /// <param name="refData"></param>
        /// <returns></returns>
        [NonAction]
        public async Task<SysCodeRuleGenerateInfo> GenerateNoReturnInfoAsync(long codeRuleId, object? refData)
        {
            // Entries are included because generation reads only them; a missing Id ends in
            // SysCodeRule1000.
            var codeRule = await Rep.AsQueryable().Includes(u => u.Entries).FirstAsync(u => u.Id == codeRuleId);
            if (codeRule == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1000, codeRuleId);

            return await GenerateNoReturnInfoAsync(codeRule, refData);
        }


        /// <summary>
        /// 返回完整编码生成信息，根据编码规则生成编码
        /// </summary>
        /// <param name="codeRuleNumber"></param>
        /// <param name="refData"></param>
        /// <returns></returns>
        [NonAction]
        public async Task<SysCodeRuleGenerateInfo> GenerateNoReturnInfoAsync(string codeRuleNumber, object? refData)
        {
            // Looks the rule up by its Number; SysCodeRule1007 carries the number that was not
            // found.
            var codeRule = await Rep.AsQueryable().Includes(u => u.Entries).FirstAsync(u => u.Number == codeRuleNumber);
            if (codeRule == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1007, codeRuleNumber);

            return await GenerateNoReturnInfoAsync(codeRule, refData);
        }

        /// <summary>
        /// 返回完整编码生成信息，根据编码规则生成编码
        /// </summary>
        /// <param name="codeRule"></param>
        /// <param name="refData"></param>
        /// <returns></returns>
        [NonAction]
        public Task<SysCodeRuleGenerateInfo> GenerateNoReturnInfoAsync(SysCodeRule codeRule, object? refData)
        {
            // Public entry with isExample false, so a real serial number is drawn from the
            // counter.
            return GenerateNoReturnInfoAsync(codeRule, refData, false);
        }

        /// <summary>
        /// 返回完整编码生成信息，根据编码规则生成编码
        /// </summary>
        /// <param name="codeRule"></param>
        /// <param name="refData">引用数据</param>
        /// <param name="isExample">是否为示例，true为示例不查DB流水号</param>
        /// <returns></returns>
        private Task<SysCodeRuleGenerateInfo> GenerateNoReturnInfoAsync(SysCodeRule codeRule, object? refData, bool isExample)
        {
            // Generation runs synchronously, including the counter database work, and the result
            // is wrapped in a completed task.
            return Task.FromResult(GenerateNoReturnInfo(codeRule, refData, isExample, null));
        }

        /// <summary>
        /// 根据编码规则生成编码
        /// </summary>
        /// <param name="codeRule"></param>
        /// <param name="refData">引用数据</param>
        /// <param name="isExample">是否为示例，true为示例不查DB流水号</param>
        /// <param name="specifiedSerialNo">已分配的流水号（针对多条生成按条件分组连续生成）</param>
        /// <returns></returns>
        private SysCodeRuleGenerateInfo GenerateNoReturnInfo(SysCodeRule codeRule, object? refData, bool isExample, decimal? specifiedSerialNo, bool isSkipValidate=false)
        {
            var result = new SysCodeRuleGenerateInfo();

            var refDataType = refData?.GetType();
            // A given record must be of the entity the rule targets, compared by simple type name
            // only. A null record is accepted, and then every field-based entry resolves to null.
            if (refData != null && refDataType.Name != codeRule.EntityName)
                throw Oops.Bah(SysErrorCode.SysCodeRule1001, codeRule.Number, codeRule.EntityName, refDataType.Name);

            // Seq fixes the order in which element values are joined into the code.
            var entries = codeRule.Entries.OrderBy(u => u.Seq).ToList();
            // Only the batch path passes isSkipValidate, after validating the entry list once
            // itself.
            if(!isSkipValidate)
                // 做一遍数据过滤
                EntriesDataValidate(entries);

            // CodeOnlyBy entries form the key that partitions serial numbers; the flag is
            // independent of CodeElement, so a key part need not appear in the code.
            var codeOnlyBys = entries.Where(u => u.CodeOnlyBy).ToList();
            // Only CodeElement entries are written into the code.
            var stringEntries = entries.Where(u => u.CodeElement).ToList();
            var sb = new StringBuilder();
            // Example: Const "PO", a Name entry with value "abc" and format U, and serial 7 with
            // Length 4 and AddChar "0" join to "POABC0007".
            foreach (var stringEntry in stringEntries)
            {
                var val = GetElementValue(codeRule, stringEntry, refData, codeOnlyBys, isExample, out var objVal, specifiedSerialNo);
                sb.Append(val);

                // Keeps both the raw and the formatted serial for callers; validation allows only
                // one serial entry, so only one entry sets these.
                if (stringEntry.ElementType == ElementType.SerialNumber)
                {
                    result.SerialNo = Convert.ToDecimal(objVal);
                    result.FormatSerialNo = val;
                }
            }

            result.GenerateNo = sb.ToString();
            result.CodeRule = codeRule;
            return result;
        }

        // 根据元素类型获取元素字符值
        //      objValue，返回未格式化的元素值
        private string GetElementValue(SysCodeRule codeRule, SysCodeRuleEntry entry, object? refData, IList<SysCodeRuleEntry>? codeOnlyByList, bool isExample, out object objValue, decimal? specifiedSerialNo=null)
        {
            var refDataType = refData?.GetType();
            // Preview branch: fixed sample values per element type and the seed for the serial, so
            // format, padding and cut rules show without a record or a database call.
            if (isExample)
            {
                switch (entry.ElementType)
                {
                    case ElementType.Const:
                        objValue = entry.ConstValue;
                        break;
                    case ElementType.Name:
                        objValue = "文Ben值";
                        break;
                    case ElementType.Time:
                        objValue = DateTime.Now;
                        break;
                    case ElementType.OrganizationId:
                        objValue = 666;
                        break;
                    case ElementType.Date:
                        objValue = "枚举名";
                        break;
                    case ElementType.BaseDataProperty:
                        // The sample depends on the property read: Number, Name or any other.
                        objValue = entry.ElementProperty == "Number" ? "BD0001" : entry.ElementProperty=="Name" ? "资料名称" : "资料字段";
                        break;
                    case ElementType.SerialNumber:
                        objValue = entry.Seed;
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
            else
            {
                // Field elements read the named property of the record by reflection,
                // BaseDataProperty follows a navigation to master data, and the serial uses a
                // batch-assigned number when given, otherwise it draws the next one from the
                // counter.
                switch (entry.ElementType)
                {
                    case ElementType.Const:
                        objValue = entry.ConstValue;
                        break;
                    case ElementType.OrganizationId:
                    case ElementType.Date:
                    case ElementType.Time:
                    case ElementType.Name:
                        objValue = GetRefDataPropValue(codeRule, entry.ElementName, refData, refDataType);
                        break;
                    case ElementType.BaseDataProperty:
                        objValue = GetRefDataBaseDataPropValue(codeRule, entry.ElementName, entry.ElementProperty, refData, refDataType);
                        break;
                    case ElementType.SerialNumber:
                        objValue = specifiedSerialNo ?? GetSerialNumberValue(codeRule, entry.Seed, entry.Increment, refData, codeOnlyByList);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }

            // 对值进行格式化
            string val = FormatValue(objValue, entry.Format);

            // An empty formatted value, including one from a null field, is replaced by ReChar
            // when set, and then neither padding nor cutting applies.
            if (string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(entry.ReChar))
            {
                val = entry.ReChar;
            }
            else
            {
                // Padding needs a positive Length, a shorter value and a non-empty AddChar, whose
                // first character is used; AddStyle true pads on the right. Example: serial 7,
                // Length 4, AddChar "0", AddStyle false gives "0007".
                if (entry.Length > 0 && entry.Length > val.Length && !string.IsNullOrEmpty(entry.AddChar))
                    val = entry.AddStyle ? val.PadRight(entry.Length, entry.AddChar[0]) : val.PadLeft(entry.Length, entry.AddChar[0]);
                // Longer values are cut only when CutStyle is set, keeping the leftmost
                // characters; otherwise they stay longer than Length. Example: "ABCDEF" with
                // Length 4 becomes "ABCD".
                if (entry.Length > 0 && val.Length > entry.Length && entry.CutStyle)
                    val = val.Substring(0, entry.Length);
            }

            return val;
        }

        /// <summary>
        /// Reads the record property named by ElementName. A null record or null value gives null,
        /// which FormatValue turns into an empty string. Enum values are replaced by their
        /// description, looked up by integer value, and First throws if that value has no
        /// description entry.
        /// </summary>
        private object GetRefDataPropValue(SysCodeRule codeRule, string elementName, object? refData, Type? refDataType)
        {
            if (refData == null) return null;
            
            var refDataPropInfo = refDataType.GetProperty(elementName);
            if (refDataPropInfo == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1002, codeRule.Number, refDataType.Name, elementName);

            var val = refDataPropInfo.GetValue(refData);
            if (val == null) return null;
            // 是枚举时转描述
            if (val is System.Enum)
            {
                var enumChild = refDataPropInfo.PropertyType.GetEnumDescDictionary().First(u=>u.Key==(int)val);
                val = enumChild.Value;
            }

            return val;
        }

        /// <summary>
        /// Treats ElementName as a navigation property of the record's entity and returns
        /// ElementProperty of the linked object. A loaded navigation is used directly; otherwise
        /// the foreign-key property named by the navigation attribute is read and the target row is
        /// queried by its primary key.
        /// </summary>
        private object GetRefDataBaseDataPropValue(SysCodeRule codeRule, string elementName, string elementProperty, object? refData, Type? refDataType)
        {
            if (refData == null) return null;

            var refDataPropInfo = refDataType.GetProperty(elementName);
            if (refDataPropInfo == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1002, codeRule.Number, refDataType.Name, elementName);

            // The record type must be known to the ORM's entity metadata so its navigation
            // attribute and columns can be read.
            var data = Rep.Context.EntityMaintenance.GetEntityInfo(refDataType);
            if (data == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1003, codeRule.Number, refDataType.Name);

            var entityNavCol = data.Columns.FirstOrDefault(u=>u.PropertyName==elementName);
            if (entityNavCol == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1004, codeRule.Number, refDataType.Name, elementName);

            var entityNavColType = entityNavCol.PropertyInfo.PropertyType;
            // ElementProperty is checked on the navigation's declared type before any query, so a
            // wrong name fails with SysCodeRule1002 naming both parts.
            var entityNavColPropInfo = entityNavColType.GetProperty(elementProperty);
            if (entityNavColPropInfo == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1002, codeRule.Number, refDataType.Name, elementName + "." + elementProperty);

            // 取出外键列指向的导航类对象
            var val = refDataPropInfo.GetValue(refData);
            if (val == null)
            {
                // The foreign-key property is unboxed as long, so it must hold a long value.
                var entityNavColFkId = (long)data.Columns.First(u=>u.PropertyName==entityNavCol.Navigat.GetName()).PropertyInfo.GetValue(refData);
                var tarData = Rep.Context.EntityMaintenance.GetEntityInfo(entityNavColType);
                var tarDataPrimaryKey = tarData.Columns.First(u => u.IsPrimarykey);

                // 缓存十秒
                var cacheKey = $"{nameof(SysCodeRuleService)}_{GetTenantId()}_{entityNavColType.Name}_{entityNavColFkId}";
                // The row is cached for ten seconds per tenant, target type and key, so many
                // records pointing to one master row cost a single query; a change to that row can
                // take up to ten seconds to show in codes.
                val = _memoryCache.GetOrCreate(cacheKey, cacheEntry => { cacheEntry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(10); return Rep.Context.QueryableByObject(entityNavColType).Where(tarDataPrimaryKey.DbColumnName + "=@id", new { id = entityNavColFkId }).First(); });
            }

            // 取出导航类对象里面的具体属性值
            val = entityNavColPropInfo.GetValue(val);

            return val;
        }

        /// <summary>
        /// Builds the grouping key, then raises the counter row for rule, key and tenant by one
        /// increment. If a row changed it is read back for its new number; if none matched, a row
        /// holding seed is inserted and seed is returned. Example: seed 1, increment 1 gives 1 on
        /// the first call, then 2, 3.
        /// </summary>
        private decimal GetSerialNumberValue(SysCodeRule codeRule, int seed, int increment, object? refData, IList<SysCodeRuleEntry>? codeOnlyByList)
        {
            // Key parts get the same formatting, padding and replacement as in the code.
            // Validation forbids a serial entry from being CodeOnlyBy, so these calls do not reach
            // the serial branch and the null list goes unused.
            var codeOnlyByValue = string.Join("", codeOnlyByList.Select(u => GetElementValue(codeRule, u, refData, null, false, out _)));
            var tenantId = GetTenantId() ?? 0;
            // 开启内部事务
            var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
            try
            {
                SysCodeRuleSerial codeRuleSerial;
                // The step is applied by the database on the row itself in one update, and the row
                // is read only after that update.
                if (_serialRep.AsUpdateable().SetColumns(u => u.CurNumber == u.CurNumber + increment).Where(u => u.CodeRuleId == codeRule.Id && u.ByValue == codeOnlyByValue && u.TenantId == tenantId).ExecuteCommandHasChange())
                {
                    codeRuleSerial = _serialRep.GetFirst(u => u.CodeRuleId == codeRule.Id && u.ByValue == codeOnlyByValue && u.TenantId == tenantId);
                }
                else
                {
                    codeRuleSerial = new SysCodeRuleSerial
                    {
                        CodeRuleId = codeRule.Id,
                        ByValue = codeOnlyByValue,
                        CurNumber = seed,
                        TenantId = tenantId
                    };
                    _serialRep.Insert(codeRuleSerial);
                }
                uow.Commit();
                return codeRuleSerial.CurNumber;
            }
            finally
            {
                // Ends the unit of work whether or not Commit was reached.
                uow?.Dispose();
            }
        }

        // 格式化变量为36进制
        static string To36(long number, bool isUpper = true)
        {
            // Takes the remainder by 36 as the next digit from the right. Example: 100 gives 100 %
            // 36 = 28, digit 's', then 100 / 36 = 2, digit '2', so "2S" upper or "2s" lower. Zero
            // gives "0" because the loop body runs once.
            string chars = "0123456789abcdefghijklmnopqrstuvwxyz";
            StringBuilder result = new StringBuilder();

            do
            {
                result.Insert(0, chars[(int)(number % 36)]);
                number /= 36;
            } while (number > 0);

            if (isUpper)
                return result.ToString().ToUpper();

            return result.ToString();
        }

        /// <summary>
        /// 对值进行格式化
        /// </summary>
        /// <param name="value"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        private static string FormatValue(object? value, string format)
        {
            // Null becomes an empty string before any format applies.
            if (value == null)
                return "";

            if (string.IsNullOrWhiteSpace(format))
                return value?.ToString() ?? "";

            // 指定内置处理
            var inBuildFormat = Regex.Match(format, @"(?<=^\{\d:).+(?=\})");
            // A format written in full as {0:xxx} is reduced to its inner part, so "{0:N2}" and
            // "N2" behave alike; it is then rewrapped as a single placeholder.
            if (inBuildFormat.Success)
                format = inBuildFormat.Value;

            format = "{0:" + format + "}";
            string val;
            // U and L change case, Z and z write whole numbers in base 36, DOY gives the day of
            // year of a DateTime or DateTimeOffset, and any other text is a .NET format specifier,
            // such as D5 turning 42 into "00042".
            switch(format)
            {
                case "{0:U}":
                    val = value?.ToString() ?? "";
                    return val.ToUpper();
                case "{0:L}":
                    val = value?.ToString() ?? "";
                    return val.ToLower();
                case "{0:Z}":
                    val = value?.ToString() ?? "";
                    // Example: 35 gives "Z" and 36 gives "10"; text that does not parse as a long,
                    // such as "A1", comes back unchanged.
                    return long.TryParse(val, out long numZ) ? To36(numZ) : value?.ToString() ?? "";
                case "{0:z}":
                    val = value?.ToString() ?? "";
                    return long.TryParse(val, out long numz) ? To36(numz, false) : value?.ToString() ?? "";
                case "{0:DOY}":
                    switch (value)
                    {
                        case DateTime dDOY:
                            return dDOY.DayOfYear.ToString();
                        case DateTimeOffset dtoDOY:
                            return dtoDOY.DayOfYear.ToString();
                        default:
                            return value?.ToString() ?? string.Empty;
                    }
                default:
                    return string.Format(format, value);
            }
        }

        /// <summary>
        /// 编码规则有效性过滤
        /// </summary>
        /// <param name="entries"></param>
        private void EntriesDataValidate(IList<SysCodeRuleEntry> entries)
        {
            // The generation result holds a single serial number, so a rule may carry at most one
            // serial entry.
            if (entries.Count(u => u.ElementType == ElementType.SerialNumber) > 1)
                throw Oops.Bah(SysErrorCode.SysCodeRule1012);

            // Each error carries the entry's Seq so the user can find the failing row; an element
            // type not handled here throws NotImplementedException.
            foreach (var entry in entries)
            {
                switch(entry.ElementType)
                {
                    case ElementType.Const:
                        // Check 1： 字符串不能为空
                        if (string.IsNullOrEmpty(entry.ConstValue))
                            throw Oops.Bah(SysErrorCode.SysCodeRule1008, entry.Seq);

                        // Check 2：字符串不能被流水号区分
                        if (entry.CodeOnlyBy)
                            throw Oops.Bah(SysErrorCode.SysCodeRule1005, entry.Seq);

                        break;
                    case ElementType.OrganizationId:
                    case ElementType.Date:
                    case ElementType.Time:
                    case ElementType.Name:
                        // Check : 是否取值
                        if (string.IsNullOrEmpty(entry.ElementName))
                            throw Oops.Bah(SysErrorCode.SysCodeRule1009, entry.Seq, entry.ElementType.GetDescription());
                        break;
                    case ElementType.BaseDataProperty:
                        // Check : 是否取值
                        if (string.IsNullOrEmpty(entry.ElementName) || string.IsNullOrEmpty(entry.ElementProperty))
                            throw Oops.Bah(SysErrorCode.SysCodeRule1010, entry.Seq);
                        break;
                    case ElementType.SerialNumber:
                        // Check 1： 流水号不能作为流水号依据
                        if (entry.CodeOnlyBy)
                            throw Oops.Bah(SysErrorCode.SysCodeRule1006, entry.Seq);

                        // Check 2 ： 步长是否大于0
                        if (entry.Increment <= 0)
                            throw Oops.Bah(SysErrorCode.SysCodeRule1011, entry.Seq);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// 取得已生成号码的流水信息
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost("getCodeRuleSerial")]
        public async Task<List<SysCodeRuleSerial>> GetCodeRuleSerial(IdInput input)
        {
            // Lists the counter rows recorded for the rule, one per grouping value and tenant,
            // from the serial entity's table.
            return await Rep.Change<SysCodeRuleSerial>().AsQueryable().IncludeNavCol<SysCodeRuleSerial>(false).Where(u => u.CodeRuleId == input.Id).ToListAsync();
        }

        #endregion 动态编码类

        #region 批量编码生成
        /// <summary>
        /// Records are the dictionary keys, so an object listed twice keeps only its last code.
        /// </summary>
        [NonAction]
        public async Task<Dictionary<object, string>> GenerateNoBatchAsync(long codeRuleId, List<object?> refDataList)
        {
            return (await GenerateNoReturnInfoBatchAsync(codeRuleId, refDataList)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GenerateNo);
        }

        [NonAction]
        public async Task<Dictionary<object, string>> GenerateNoBatchAsync(string codeRuleNumber, List<object?> refDataList)
        {
            return (await GenerateNoReturnInfoBatchAsync(codeRuleNumber, refDataList)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GenerateNo);
        }

        [NonAction]
        public async Task<Dictionary<object, string>> GenerateNoBatchAsync(SysCodeRule codeRule, List<object?> refDataList)
        {
            return (await GenerateNoReturnInfoBatchAsync(codeRule, refDataList)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GenerateNo);
        }

        [NonAction]
        public async Task<Dictionary<object, SysCodeRuleGenerateInfo>> GenerateNoReturnInfoBatchAsync(long codeRuleId, List<object?> refDataList)
        {
            var codeRule = await Rep.AsQueryable().Includes(u => u.Entries).FirstAsync(u => u.Id == codeRuleId);
            if (codeRule == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1000, codeRuleId);

            return await GenerateNoReturnInfoBatchAsync(codeRule, refDataList);
        }

        [NonAction]
        public async Task<Dictionary<object, SysCodeRuleGenerateInfo>> GenerateNoReturnInfoBatchAsync(string codeRuleNumber, List<object?> refDataList)
        {
            var codeRule = await Rep.AsQueryable().Includes(u => u.Entries).FirstAsync(u => u.Number == codeRuleNumber);
            if (codeRule == null)
                throw Oops.Bah(SysErrorCode.SysCodeRule1007, codeRuleNumber);

            return await GenerateNoReturnInfoBatchAsync(codeRule, refDataList);
        }

        /// <summary>
        /// 按指定编码生成规则生成编码信息（包括编码、流水号）
        /// </summary>
        /// <param name="codeRule"></param>
        /// <param name="refDataList"></param>
        /// <returns></returns>
        [NonAction]
        public Task<Dictionary<object, SysCodeRuleGenerateInfo>> GenerateNoReturnInfoBatchAsync(SysCodeRule codeRule, List<object?> refDataList)
        {
            // Null or empty input returns an empty map without touching any counter.
            if (refDataList == null || refDataList.Count == 0)
                return Task.FromResult(new Dictionary<object, SysCodeRuleGenerateInfo>());

            // 验证确保所有对象的类型一致
            foreach (var refData in refDataList)
            {
                // Every non-null record is type-checked before any counter changes, so one
                // mismatch fails the whole batch before numbers are used.
                var refDataType = refData?.GetType();
                if (refData != null && refDataType.Name != codeRule.EntityName)
                    throw Oops.Bah(SysErrorCode.SysCodeRule1001, codeRule.Number, codeRule.EntityName, refDataType.Name);
            }

            var entries = codeRule.Entries.OrderBy(u => u.Seq).ToList();
            // Validated once here; each per-record call below skips validation.
            EntriesDataValidate(entries);

            var codeOnlyBys = entries.Where(u => u.CodeOnlyBy).ToList();
            var serialNumberEntry = entries.FirstOrDefault(u => u.ElementType == ElementType.SerialNumber);
            var retDict = new Dictionary<object, SysCodeRuleGenerateInfo>();

            // 没有流水号，直接逐条生成编码
            if (serialNumberEntry == null)
            {
                // Without a serial entry no counter is involved and each record is built on its
                // own.
                foreach(var refData in refDataList)
                {
                    var info = GenerateNoReturnInfo(codeRule, refData, false, null, true);
                    retDict[refData] = info;
                }

                return Task.FromResult(retDict);
            }

            // 按流水号依据值进行分组
            var tenantId = GetTenantId() ?? 0;
            // Records are grouped by the joined CodeOnlyBy values, the same key
            // GetSerialNumberValue builds, so each group shares one counter row.
            var groupedByValue = new Dictionary<string, List<object?>>();
            foreach (var refData in refDataList)
            {
                var codeOnlyByValue = string.Join("", codeOnlyBys.Select(u => GetElementValue(codeRule, u, refData, null, false, out _)));
                if (!groupedByValue.ContainsKey(codeOnlyByValue))
                {
                    groupedByValue[codeOnlyByValue] = new List<object?>();
                }
                groupedByValue[codeOnlyByValue].Add(refData);
            }

            // 开启内部事务
            var uow = Rep.RootContext.CreateContext(Rep.Context.Ado.IsNoTran());
            // Every group's counter update runs in the one unit of work opened above and is
            // committed only after all groups are done.
            try
            {
                // 按分组获取各自的初始流水号
                foreach (var pair in groupedByValue)
                {
                    var byValue = pair.Key;
                    var list = pair.Value;
                    var numberOfIds = list.Count;   // 当前相同编码组的数据数

                    int curNumber;
                    // Reserves numberOfIds steps in one update. The first number of the block is
                    // the stored value minus the block plus one step. Example: stored 10,
                    // increment 2, three records: the row becomes 16 and the first is 16 - 6 + 2 =
                    // 12, giving 12, 14, 16.
                    if (_serialRep.AsUpdateable().SetColumns(u => u.CurNumber == u.CurNumber + serialNumberEntry.Increment * numberOfIds).Where(u => u.CodeRuleId == codeRule.Id && u.ByValue == byValue && u.TenantId == tenantId).ExecuteCommandHasChange())
                    {
                        curNumber = (int)(_serialRep.GetFirst(u => u.CodeRuleId == codeRule.Id && u.ByValue == byValue && u.TenantId == tenantId).CurNumber - serialNumberEntry.Increment * numberOfIds + serialNumberEntry.Increment);
                    }
                    else
                    {
                        // With no row yet the block starts at seed and the row stores the last
                        // number handed out. Example: seed 1, increment 1, four records store 4
                        // and get 1 to 4, as four single calls would.
                        curNumber = serialNumberEntry.Seed;
                        var codeRuleSerial = new SysCodeRuleSerial
                        {
                            CodeRuleId = codeRule.Id,
                            ByValue = byValue,
                            CurNumber = serialNumberEntry.Seed + serialNumberEntry.Increment * (numberOfIds - 1),
                            TenantId = tenantId
                        };
                        _serialRep.Insert(codeRuleSerial);
                    }

                    // 按步长生成各个的流水号
                    for(var i=0; i<list.Count;++i)
                    {
                        var refData = list[i];
                        // The i-th record of the group gets curNumber plus i steps, passed as
                        // specifiedSerialNo so GetElementValue uses it instead of drawing from the
                        // counter.
                        var newSerialNo = curNumber + serialNumberEntry.Increment * i;

                        var info = GenerateNoReturnInfo(codeRule, refData, false, newSerialNo, true);
                        retDict[refData] = info;
                    }
                }

                // Codes are built before Commit, so when this context opened the transaction a
                // failure on any record leaves the counters unchanged.
                uow.Commit();

                return Task.FromResult(retDict);
            }
            finally
            {
                uow?.Dispose();
            }
        }
        #endregion 批量编码生成

        /// <summary>
        /// 复制转新建（删除编码及规则名等唯一信息）
        /// </summary>
        /// <param name="input">主键Id</param>
        /// <returns></returns>
        [HttpGet("copyForEdit")]
        public async Task<SysCodeRule> CopyForEdit([FromQuery] IdInput input)
        {
            // Returns an unsaved copy: Ids are cleared so saving inserts new rows, Number is
            // cleared so a new unique one must be given, and audit fields are reset.
            var codeRule = await GetAsync(input);
            codeRule.Id = 0;
            codeRule.Number = null;
            codeRule.CreateTime = DateTime.Now;
            codeRule.CreateUserId = null;
            codeRule.CreateUserName = null;
            codeRule.UpdateTime = null;
            codeRule.UpdateUserId = null;
            codeRule.UpdateUserName = null;

            foreach (var codeRuleEntry in codeRule.Entries)
            {
                codeRuleEntry.Id = 0;
                codeRuleEntry.EntryId = 0;
            }

            return codeRule;
        }
    }
}
