  /*
   * Keeps inspection slips consistent through the shared bill base class's save and approval
   * hooks. Before every add or update, BeforeSaveHandle totals barcode defects, enforces the
   * pairing between inspection result, handling method and the optional barcode repair-desk
   * setting, and derives the qualified quantity. Approval maps the handling method onto each
   * barcode's status, recalculates made quantities for scrapped barcodes, and refreshes the source
   * bill named by SrcBillKey. Reversal rolls the barcode changes back and repeats the
   * recalculation and the refresh. The repair-desk switch is read from system configuration each
   * time it is needed.
   */
  using Admin.NET.Core;
  using Furion;
  using Microsoft.AspNetCore.Mvc;

  namespace Lanvirex.Application;

  /// <summary>
  /// 检验单服务
  /// </summary>
  [ApiDescriptionSettings("默认业务分组", Name = "QmInspect", Order = 100)]
  public class QmInspectService : QmBaseBillService<QmInspect>, IDynamicApiController, ITransient
  {
      #region 依赖注入构造函数

      /// <summary>
      /// Evaluates to "QmInspect". It is written as RelBillKey on every barcode change and passed
      /// as the key to RollbackBarcodeInfo, so approval and reversal match on the same value.
      /// </summary>
      protected string EntityName => typeof(QmInspect).Name;

      protected BdBarcodeService BarcodeService { get; }
      protected PrdMiService MiService { get; }
      protected StkInNoticeService InNoticeService { get; }
      protected StkReceiveService ReceiveService { get; }
      protected StkOutNoticeService OutNoticeService { get; }
      protected SysConfigService ConfigService { get; }

      /// <summary>
      /// 初始化一个<see cref="QmInspectService"/>类型的新实例
      /// </summary>
      public QmInspectService(IServiceProvider serviceProvider, SqlSugarRepository<QmInspect> rep)
          : base(serviceProvider, rep)
      {
          // The dependent services are resolved from the provider rather than taken as constructor
          // parameters. Barcode, source-bill and config services are each used by the validation,
          // approval or reversal paths below.
          this.BarcodeService = serviceProvider.GetService<BdBarcodeService>();
          this.MiService = serviceProvider.GetService<PrdMiService>();
          this.InNoticeService = serviceProvider.GetService<StkInNoticeService>();
          this.ReceiveService = serviceProvider.GetService<StkReceiveService>();
          this.OutNoticeService = serviceProvider.GetService<StkOutNoticeService>();
          this.ConfigService = serviceProvider.GetService<SysConfigService>();
      }

      #endregion

      #region 基类虚函数

      /// <summary>
      /// 获取自定义查询默认筛选条件
      /// </summary>
      /// <param name="columnInfos"></param>
      /// <returns></returns>
      protected override List<LiteSearchColumn> GetCustomQueryDefaultSearchColumns(IDictionary<string, QueryColumnInfo> columnInfos)
      {
          // These are the default filters for the custom query. Text fields use Like, and
          // BusinessType uses an exact match through a select control.
          return new List<LiteSearchColumn>
          {
              new() { FieldName = nameof(QmInspect.BillNo), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
              new() { FieldName = nameof(QmInspect.SrcBillNo), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
              new() { FieldName = nameof(QmInspect.OrderBillNo), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
              new() { FieldName = nameof(QmInspect.BusinessType), Op = DataQueryOp.Equals, InputCtrl = InputCtrlType.Select },
              new() { FieldName = nameof(QmInspect.InspectTime), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
              new() { FieldName = nameof(QmInspect.OperName), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
              new() { FieldName = nameof(QmInspect.Memo), Op = DataQueryOp.Like, InputCtrl = InputCtrlType.Input },
          };
      }

      /// <summary>
      /// 获取自定义查询默认字段名列表
      /// </summary>
      /// <param name="columnInfos"></param>
      /// <returns></returns>
      protected override List<string> GetCustomQueryDefaultFieldNames(IDictionary<string, QueryColumnInfo> columnInfos)
      {
          // These are the fields shown by default in the custom query result, including the three
          // picture columns.
          return new List<string>
          {
              Prop.GetPropertyName<QmInspect>(u => u.BillNo),
              Prop.GetPropertyName<QmInspect>(u => u.DocumentStatus),
              Prop.GetPropertyName<QmInspect>(u => u.SrcBillNo),
              Prop.GetPropertyName<QmInspect>(u => u.OrderBillNo),
              Prop.GetPropertyName<QmInspect>(u => u.OutSrcBillNo),
              Prop.GetPropertyName<QmInspect>(u => u.OperName),
              Prop.GetPropertyName<QmInspect>(u => u.OperNo),
              Prop.GetPropertyName<QmInspect>(u => u.BusinessType),
              Prop.GetPropertyName<QmInspect>(u => u.MaterialNumber),
              Prop.GetPropertyName<QmInspect>(u => u.MaterialName),
              Prop.GetPropertyName<QmInspect>(u => u.MaterialSpecification),
              Prop.GetPropertyName<QmInspect>(u => u.UnitName),
              Prop.GetPropertyName<QmInspect>(u => u.InspectType),
              Prop.GetPropertyName<QmInspect>(u => u.InspectResult),
              Prop.GetPropertyName<QmInspect>(u => u.InspectHandle),
              Prop.GetPropertyName<QmInspect>(u => u.InspectTime),
              Prop.GetPropertyName<QmInspect>(u => u.BatchNo),
              Prop.GetPropertyName<QmInspect>(u => u.InspectQty),
              Prop.GetPropertyName<QmInspect>(u => u.CustomerName),
              Prop.GetPropertyName<QmInspect>(u => u.InspectEmpName),
              Prop.GetPropertyName<QmInspect>(u => u.QualifiedQty),
              Prop.GetPropertyName<QmInspect>(u => u.UnqualifiedQty),
              Prop.GetPropertyName<QmInspect>(u => u.Memo),
              Prop.GetPropertyName<QmInspect>(u => u.Picture1),
              Prop.GetPropertyName<QmInspect>(u => u.Picture2),
              Prop.GetPropertyName<QmInspect>(u => u.Picture3),
          };
      }

      /// <summary>
      /// 自定义查询分页数据前置处理回调
      /// </summary>
      /// <param name="columnInfos"></param>
      /// <param name="input"></param>
      /// <param name="query"></param>
      protected override void BeforeCustomQueryPage(IDictionary<string, QueryColumnInfo> columnInfos,
          CustomPageInput input, ISugarQueryable<dynamic> query)
      {
          // The warehouse, area and owner restrictions are added before the base handler runs, so
          // they narrow the query alongside whatever the base adds.
          query.AddWarehouseFilter(columnInfos, ServiceProvider);
          query.AddWhAreaFilter(columnInfos, ServiceProvider);
          query.AddOwnerFilter(columnInfos, ServiceProvider);
          base.BeforeCustomQueryPage(columnInfos, input, query);
      }

      /// <summary>
      /// 新增之前
      /// </summary>
      /// <param name="entity"></param>
      protected override void OnBeforeAdd(QmInspect entity)
      {
          // The base runs first and validation second. The validation also rewrites UnqualifiedQty
          // and QualifiedQty, so the stored quantities always come from BeforeSaveHandle.
          base.OnBeforeAdd(entity);
          BeforeSaveHandle(entity);
      }

      protected override void OnBeforeUpdate(QmInspect entity)
      {
          base.OnBeforeUpdate(entity);
          BeforeSaveHandle(entity);
      }

      /// <summary>
      /// Validates and normalizes a slip before saving. For example, with InspectQty 10 and barcode
      /// entries with unqualified 1 and 2, UnqualifiedQty becomes 3, the result must be
      /// unqualified, and QualifiedQty is saved as 7.
      /// </summary>
      private void BeforeSaveHandle(QmInspect entity)
      {
          // This is read once up front. It is true only when the config flag is on, the source is
          // a PrdMi bill, and the business type is process or patrol inspection.
          var enableBarcodeRepairDesk = GetIsEnableBarcodeRepairDesk(entity.BusinessType, entity.SrcBillKey);
          
          // When BarcodeEntries is null, the comparison is null > 0, which is false. In that case
          // the header UnqualifiedQty entered by the user is kept as it is.
          if (entity.BarcodeEntries?.Count > 0)
          {
              if (enableBarcodeRepairDesk)
              {
                  // 启用条码维修工站，条码不合格数大于0，则不良现象不能为空
                  var invalidBarcodeEntry = entity.BarcodeEntries.FirstOrDefault(u => u.UnqualifiedQty > 0 && !u.DefectReasonId.HasValue);

                  if (invalidBarcodeEntry != null)
                  {
                      // The barcode is looked up only to show its text in the error message. First
                      // is used, so the lookup expects the barcode row to exist.
                      var barcode = Rep.Change<BdBarcode>().AsQueryable().With(SqlWith.NoLock).First(u => u.Id == invalidBarcodeEntry.BarcodeId);
                      throw Oops.Bah(L.Text["启用条码维修工站，条码: {0} 不合格数大于0，不良描述不能为空", barcode.Barcode]);
                  }
              }
              
              // Whenever barcode entries exist, the header defect count is replaced by their sum.
              // Entries with 1 and 2 unqualified give 3, whatever was typed on the header.
              entity.UnqualifiedQty = entity.BarcodeEntries.Sum(u => u.UnqualifiedQty);
          }

          // InspectResult is nullable, as OnBeforeAudit shows. A null result falls into the else
          // branch and is validated as not qualified.
          if (entity.InspectResult == QmInspectResult.Qualified)
          {
              // 检验结果为合格，则：
              // 1、不合格数必须为0 2、检验处理方式为接收
              if (entity.UnqualifiedQty > 0)
              {
                  throw Oops.Bah(L.Text["检验结果为合格时，不合格数需要为0"]);
              }

              if (entity.InspectHandle != QmInspectHandle.Accept)
              {
                  throw Oops.Bah(L.Text["检验结果为合格时，检验处理方法需要为接收"]);
              }
          }
          else
          {
              if (entity.UnqualifiedQty == 0)
              {
                  throw Oops.Bah(L.Text["检验结果为不合格时，不合格数需要大于0"]);
              }
              // With barcodes and the repair desk on, the only accepted handling is WorkStation.
              // With barcodes and the desk off, this branch places no restriction on the handling
              // method.
              if (entity.BarcodeEntries?.Count > 0)
              {
                  if (enableBarcodeRepairDesk)
                  {
                      // 启用条码维修工站，条码不合格数大于0，则检验处理方式必须为进入维修工站
                      if (entity.InspectHandle != QmInspectHandle.WorkStation)
                      {
                          throw Oops.Bah(L.Text["启用条码维修工站，检验结果为不合格时，检验处理方法需要为进入维修工站"]);
                      }
                  }
              }
              else
              {
                  // Without barcode entries, an unqualified slip may use neither Accept nor
                  // WorkStation.
                  if (entity.InspectHandle == QmInspectHandle.Accept)
                  {
                      throw Oops.Bah(L.Text["检验结果为不合格时，检验处理方法不能为接收"]);
                  }

                  if (entity.InspectHandle == QmInspectHandle.WorkStation)
                  {
                      throw Oops.Bah(L.Text["没有启用条码维修工站，检验结果为不合格时，检验处理方法不能为进入维修工站"]);
                  }
              }
          }

          // Qualified slips are already forced to Accept above. So this check only matters for
          // unqualified slips that chose Rework.
          if (entity.InspectHandle == QmInspectHandle.Rework)
          {
              // 检验处理方式为返修工序，则返修工序必须维护
              if (!entity.ReworkOperId.HasValue)
              {
                  throw Oops.Bah(L.Text["检验处理方法为返修时，返修工序不能为空"]);
              }
          }

          // The qualified quantity is always derived here, never taken from input. For example, 10
          // inspected minus 3 unqualified gives 7.
          entity.QualifiedQty = entity.InspectQty - entity.UnqualifiedQty;
      }

      /// <summary>
      /// Approval checks that a result is present (error QmInspect1000). It also checks that
      /// InspectQty still equals QualifiedQty plus UnqualifiedQty (error QmInspect1002), and both
      /// checks run before the base approval logic.
      /// </summary>
      protected override void OnBeforeAudit(QmInspect entity)
      {
          if (!entity.InspectResult.HasValue)
          {
              throw Oops.Bah(ErrorCodes.QmErrorCode.QmInspect1000, entity.BillNo);
          }

          if (entity.InspectQty != entity.QualifiedQty + entity.UnqualifiedQty)
          {
              throw Oops.Bah(ErrorCodes.QmErrorCode.QmInspect1002, entity.BillNo);
          }

          base.OnBeforeAudit(entity);
      }

      /// <summary>
      /// 审核完成后回调
      /// </summary>
      /// <param name="entity"></param>
      protected override void OnAfterAudit(QmInspect entity)
      {
          // The order is base approval, barcode status update, made-quantity recalculation, then
          // the source bill refresh. Every source branch below dereferences SrcBillId.Value, which
          // throws if it is null.
          base.OnAfterAudit(entity);

          // 调整条码信息
          this.UpdateBarcodeInfo(entity);

          // 重新计算当前检验单已检验数量
          ReCalcBillMadeQty(entity);

          // 回写来源单据检验状态
          if (entity.SrcBillKey == nameof(PrdMi))
          {
              // 生产报工-检验来源单据状态信息
              if (entity.BusinessType == QmInspectBusinessType.PrdMiFirst)
              {
                  // 首检时，将第一次检验结果回写到生产报工明细
                  Rep.Change<PrdMiEntry>().AsUpdateable()
                      .SetColumns(u => new PrdMiEntry() { FirstInspectResult = entity.InspectResult })
                      .Where(u => u.EntryId == entity.SrcBillEntryId).ExecuteCommand();
              }

              this.MiService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkInNotice))
          {
              // 采购入库通知-检验来源单据状态信息
              this.InNoticeService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkReceive))
          {
              // 采购收料-检验来源单据状态信息
              this.ReceiveService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkOutNotice))
          {
              this.OutNoticeService.RefreshStatus(new List<long> { entity.SrcBillId.Value });
          }
      }

      /// <summary>
      /// 反审核完成后回调
      /// </summary>
      /// <param name="entity"></param>
      protected override void OnAfterUnAudit(QmInspect entity)
      {
          // Reversal mirrors approval. Barcode info is rolled back instead of rewritten, then the
          // same made-quantity recalculation and source refresh follow.
          base.OnAfterUnAudit(entity);

          // The rollback is keyed by EntityName and the slip Id, the same RelBillKey and RelBillId
          // that UpdateBarcodeInfo wrote. It runs only when barcode entries exist.
          var barcodeEntries = entity.BarcodeEntries;
          if (barcodeEntries != null && barcodeEntries.Count > 0)
          {
              // 回填条码最后执行单据信息到反审核前
              this.BarcodeService.RollbackBarcodeInfo(EntityName,entity.Id);
          }
          
          // 重新计算当前检验单已检验数量
          ReCalcBillMadeQty(entity);

          // For a first-inspection slip, the newest approved first-inspection slip for the same
          // PrdMi bill and entry is chosen by CreateTime. If the query yields no slip,
          // lastInspectResult is null and the entry's FirstInspectResult is cleared.
          if (entity.SrcBillKey == nameof(PrdMi))
          {
              // 生产报工-检验来源单据状态信息
              if (entity.BusinessType == QmInspectBusinessType.PrdMiFirst)
              {
                  // 取上一次最近的首检结果
                  var lastInspectResult = Rep.AsQueryable()
                      .Where(u => u.BusinessType == QmInspectBusinessType.PrdMiFirst && u.DocumentStatus == DocumentStatus.Approved)
                      .Where(u => u.SrcBillKey == nameof(PrdMi) &&
                                 u.SrcBillId == entity.SrcBillId && u.SrcBillEntryId == entity.SrcBillEntryId)
                      .OrderByDescending(u => u.CreateTime).First()?.InspectResult;
                  
                  // 取消首检时，将最近一次检验结果回写到生产报工明细
                  Rep.Change<PrdMiEntry>().AsUpdateable()
                      .SetColumns(u => new PrdMiEntry() { FirstInspectResult = lastInspectResult })
                      .Where(u => u.EntryId == entity.SrcBillEntryId).ExecuteCommand();
              }
              
              this.MiService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkInNotice))
          {
              // 采购入库通知-检验来源单据状态信息
              this.InNoticeService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkReceive))
          {
              this.ReceiveService.RefreshStatus(new List<long> { entity.SrcBillId!.Value });
          }
          else if (entity.SrcBillKey == nameof(StkOutNotice))
          {
              this.OutNoticeService.RefreshStatus(new List<long> { entity.SrcBillId.Value });
          }
      }

      #endregion

      /// <summary>
      /// 更新条码信息
      /// </summary>
      /// <param name="entity"></param>
      private void UpdateBarcodeInfo(QmInspect entity)
      {
          // Builds one change per barcode entry. A slip without an InspectHandle keeps each
          // barcode's current status. Accept and Use map to Qualified, Scrap maps to Scrap,
          // Rework, ReturnSupplier and Concession map to Unqualified, and WorkStation maps to
          // RepairStation. Any other value throws ArgumentOutOfRangeException and aborts the
          // approval callback.
          var bdBarcodeChanges = entity.BarcodeEntries.Select(barcodeEntry =>
          {
              var curStatus = barcodeEntry.Barcode.Status;
              if (entity.InspectHandle.HasValue)
              {
                  curStatus = entity.InspectHandle switch
                  {
                      QmInspectHandle.Accept => BdBarcodeStatus.Qualified,
                      QmInspectHandle.Use => BdBarcodeStatus.Qualified,
                      QmInspectHandle.Scrap => BdBarcodeStatus.Scrap,
                      QmInspectHandle.Rework => BdBarcodeStatus.Unqualified,
                      QmInspectHandle.ReturnSupplier => BdBarcodeStatus.Unqualified,
                      QmInspectHandle.Concession => BdBarcodeStatus.Unqualified,
                      QmInspectHandle.WorkStation => BdBarcodeStatus.RepairStation,
                      _ => throw new ArgumentOutOfRangeException()
                  };
              }
              // The quantity is replaced with the barcode's own Qty, and the destination area,
              // location and owner are its current ones, with the source fields null. As a result
              // only the status and related bill fields change.
              return new BdBarcodeChange
              {
                  BarcodeId = barcodeEntry.BarcodeId,
                  // 数量不变
                  OpQty = barcodeEntry.Barcode.Qty,
                  OpQtyType = OpQtyType.Replace,
                  CurStatus = curStatus,
                  BatchNo = barcodeEntry.Barcode.BatchNo,
                  ProduceDate = barcodeEntry.Barcode.ProduceDate,
                  ExpiryDate = barcodeEntry.Barcode.ExpiryDate, 
                  RelBillKey = this.EntityName,
                  RelBillId = entity.Id,
                  RelBillEntryId = null,
                  RelBillNo = entity.BillNo,
                  RelBillType = null,
                  RelBillEntrySeq = null,
                  // 原始来源库存信息不清空
                  SrcWhAreaId = null,
                  SrcWhLocId = null,
                  DestWhAreaId = barcodeEntry.Barcode.WhAreaId,
                  DestWhLocId = barcodeEntry.Barcode.WhLocId,
                  SrcOwnerId = null,
                  DestOwnerId = barcodeEntry.Barcode.OwnerId,
                  NotUpdateLastExecBillInfo = true,
              };
          }).ToList();
          
          // All barcode changes are applied in a single call after the whole list is built.
          this.BarcodeService.UpdateBarcodeInfo(bdBarcodeChanges);
      }

      /// <summary>
      /// 重新计算已检验数量
      /// </summary>
      private void ReCalcBillMadeQty(QmInspect entity)
      {
          // Only scrapped slips with at least one barcode entry are recalculated. For example, a
          // Rework slip returns here without touching made quantities.
          if (entity.InspectHandle != QmInspectHandle.Scrap || entity.BarcodeEntries.Count <= 0) return;

          // 条码检验才重新计算
          var barcodeEntries = entity.BarcodeEntries;
          // The Barcode navigation objects of the entries are passed, not the entries themselves.
          this.BarcodeService.ReCalcMadeQty(barcodeEntries.Select(u => u.Barcode).ToList());
      }

      #region 外部接口
      
      /// <summary>
      /// NonAction keeps this public method from being exposed as an API action. The config flag is
      /// read synchronously by blocking on the async call. The method returns true only for PrdMi
      /// sources whose business type is process or patrol inspection, and only when the flag is on.
      /// </summary>
      [NonAction]
      public bool GetIsEnableBarcodeRepairDesk(QmInspectBusinessType businessType, string billKey)
      {
          var enableBarcodeRepairDesk = ConfigService.GetConfigValueByCode<bool>("qm_enable_barcode_repair_desk").GetAwaiter().GetResult();
          return enableBarcodeRepairDesk && billKey == nameof(PrdMi) && (businessType is QmInspectBusinessType.PrdMiProcess or QmInspectBusinessType.PrdMiPatrol);
      }

      /// <summary>
      /// 获取返修工序列表
      /// </summary>
      /// <param name="miId"></param>
      /// <param name="operNo"></param>
      /// <returns></returns>
      [NonAction]
      public async Task<List<QmInspectReworkOperInfo>> GetReworkOperList(long miId, int operNo)
      {
          // Rows are filtered by e.Id equal to miId and OperNo at or below the given number, in
          // ascending OperNo order. For example, operNo 30 with operations 10, 20, 30 and 40
          // returns 10, 20 and 30. The left join leaves OperNumber and OperName null when no
          // EngOper row matches.
          return await Rep.Change<PrdMiEntry>().AsQueryable()
              .LeftJoin<EngOper>((e, o) => e.OperId == o.Id)
              .Where((e, o) => e.Id == miId && e.OperNo <= operNo)
              .OrderBy((e, o) => e.OperNo) // 按工序表的顺序号排序
              .Select((e, o) => new QmInspectReworkOperInfo
              {
                  OperId = e.OperId,
                  OperNo = e.OperNo,
                  OperNumber = o.Number,
                  OperName = o.Name
              })
              .ToListAsync();
      }

      #endregion
  }
