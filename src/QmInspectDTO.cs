  /*
   * Request bodies for the inspection desk. The first-article and in-process submissions are
   * addressed by bill and entry ids, and the inventory submission is addressed by an inventory id.
   * Each submission carries totals, a result, a handling method, image paths, and nested barcode
   * and inspection-entry lists built from the shared QmInspectDeskSubmitBarcode and
   * QmInspectDeskSubmitInspectEntryResult types. Only the in-process submission carries
   * ReworkOperId, which the inspection service requires when the handling method is Rework. Two
   * small inputs cover inspection-item lookup and image upload.
   */
  using System.Collections.Generic;
  using Admin.NET.Core;
  using Lanvirex.Core.Enum;

  namespace Lanvirex.Application;

  /// <summary>
  /// 检验执行-首件检验 -更新检验结果
  /// </summary>
  public class QmInspectDeskFirstArticleSubmitInput
  {
      /// <summary>
      /// These ids have no validation attributes. Being non-nullable longs, they default to 0 when
      /// omitted from the request.
      /// </summary>
      public long BillId { get; set; }
      public long BillEntryId { get; set; }
      /// <summary>
      /// 总检验数量
      /// </summary>
      public decimal TotalInspectQty { get; set; }
      /// <summary>
      /// 总抽样数量
      /// </summary>
      public decimal TotalSamplingQty { get; set; }
      /// <summary>
      /// 总不合格数
      /// </summary>
      public decimal TotalUnqualifiedQty { get; set; }
      /// <summary>
      /// 检验人ID
      /// </summary>
      public long InspectEmpId { get; set; }
      /// <summary>
      /// 检验结果
      /// </summary>
      public QmInspectResult InspectResult { get; set; }
      /// <summary>
      /// 检验处理方法
      /// </summary>
      public QmInspectHandle InspectHandle { get; set; }
      /// <summary>
      /// 产线ID
      /// </summary>
      public long? LineId { get; set; }
      /// <summary>
      /// 图片路径集合
      /// </summary>
      public List<string>? ImagePaths { get; set; }
      /// <summary>
      /// 操作员ID
      /// </summary>
      public long? OperEmpId { get; set; }
      /// <summary>
      /// 设备ID
      /// </summary>
      public long? EquipmentId { get; set; }
      /// <summary>
      /// 条码集合
      /// </summary>
      public List<QmInspectDeskSubmitBarcode> Barcodes { get; set; }
      /// <summary>
      /// 检验结果集合
      /// </summary>
      public List<QmInspectDeskSubmitInspectEntryResult> InspectEntryResults { get; set; }
  }

  /// <summary>
  /// 检验执行-制程检验提交检验结果输入参数
  /// </summary>
  public class QmInspectDeskInProcessSubmitInput
  {
      /// <summary>
      /// This has the same shape as the first-article submission, plus ReworkOperId for slips
      /// handled by Rework.
      /// </summary>
      public long BillId { get; set; }
      public long BillEntryId { get; set; }
      /// <summary>
      /// 总检验数量
      /// </summary>
      public decimal TotalInspectQty { get; set; }
      /// <summary>
      /// 总抽样数量
      /// </summary>
      public decimal TotalSamplingQty { get; set; }
      /// <summary>
      /// 总不合格数
      /// </summary>
      public decimal TotalUnqualifiedQty { get; set; }
      /// <summary>
      /// 检验人ID
      /// </summary>
      public long InspectEmpId { get; set; }
      /// <summary>
      /// 检验结果
      /// </summary>
      public QmInspectResult InspectResult { get; set; }
      /// <summary>
      /// 检验处理方法
      /// </summary>
      public QmInspectHandle InspectHandle { get; set; }
      /// <summary>
      /// 产线信息
      /// </summary>
      public long? LineId { get; set; }
      /// <summary>
      /// 图片路径集合
      /// </summary>
      public List<string>? ImagePaths { get; set; }
      /// <summary>
      /// 操作员ID
      /// </summary>
      public long? OperEmpId { get; set; }
      /// <summary>
      /// 设备ID
      /// </summary>
      public long? EquipmentId { get; set; }
      /// <summary>
      /// 返修工序ID
      /// </summary>
      public long? ReworkOperId { get; set; }
      /// <summary>
      /// 条码集合
      /// </summary>
      public List<QmInspectDeskSubmitBarcode> Barcodes { get; set; }
      /// <summary>
      /// These are the per-item readings. Like Barcodes, this list has no initializer, so it stays
      /// null when the client omits it.
      /// </summary>
      public List<QmInspectDeskSubmitInspectEntryResult> InspectEntryResults { get; set; }
  }

  /// <summary>
  /// Looks up inspection items by business type. Material and operation are optional and nullable,
  /// so either may be left out.
  /// </summary>
  public class QmInspectDeskGetInspectItemInput
  {
      /// <summary>
      /// 检验类型
      /// </summary>
      public QmInspectBusinessType BusinessType { get; set; }
      /// <summary>
      /// 产品ID
      /// </summary>
      public long? MaterialId { get; set; }
      /// <summary>
      /// 工序ID
      /// </summary>
      public long? OperId { get; set; }
  }

  /// <summary>
  /// 检验执行-上传图片输入参数
  /// </summary>
  public class QmInspectDeskUploadImageInput
  {
      /// <summary>
      /// 图片list
      /// </summary>
      public List<string> ImageList { get; set; }
  }

  /// <summary>
  /// Holds one reading row for an inspection item. The five data slots are strings, so a reading
  /// need not be numeric.
  /// </summary>
  public class QmInspectDeskSubmitInspectEntryResult
  {
      /// <summary>
      /// InspectItemId names the item, and InspectItemEntryId names the specific line within it.
      /// </summary>
      public long InspectItemId { get; set; }
      public long InspectItemEntryId { get; set; }
      /// <summary>
      /// 第1个数值
      /// </summary>
      public string InspectData1 { get; set; }
      /// <summary>
      /// 第2个数值
      /// </summary>
      public string InspectData2 { get; set; }
      /// <summary>
      /// 第3个数值
      /// </summary>
      public string InspectData3 { get; set; }
      /// <summary>
      /// 第4个数值
      /// </summary>
      public string InspectData4 { get; set; }
      /// <summary>
      /// 第5个数值
      /// </summary>
      public string InspectData5 { get; set; }
      /// <summary>
      /// 不良信息集合
      /// </summary>
      public List<QmInspectDeskDefectProcess> DefectProcesses { get; set; }
  }
  
  /// <summary>
  /// The field names match the barcode entry fields the inspection service checks. If the values
  /// are copied onto slip barcode entries with the repair desk on, a positive UnqualifiedQty
  /// without DefectReasonId is rejected on save.
  /// </summary>
  public class QmInspectDeskSubmitBarcode
  {
      public long BarcodeId { get; set; }
      public decimal InspectQty { get; set; }
      /// <summary>
      /// On the slip side, the sum of the barcode entries' unqualified quantities replaces the
      /// header unqualified total.
      /// </summary>
      public decimal UnqualifiedQty { get; set; }
      
      /// <summary>
      /// 1个不良原因
      /// </summary>
      public long? DefectReasonId { get; set; }
  }

  /// <summary>
  /// 检验执行-库存检验提交数据
  /// </summary>
  public class QmInspectDeskInventorySubmitInput
  {
      /// <summary>
      /// 库存ID
      /// </summary>
      public long InvId { get; set; }
      /// <summary>
      /// 总检验数量
      /// </summary>
      public decimal TotalInspectQty { get; set; }
      /// <summary>
      /// 总抽样数量
      /// </summary>
      public decimal TotalSamplingQty { get; set; }
      /// <summary>
      /// 总不合格数
      /// </summary>
      public decimal TotalUnqualifiedQty { get; set; }
      /// <summary>
      /// 检验人ID
      /// </summary>
      public long InspectEmpId { get; set; }
      /// <summary>
      /// 检验结果
      /// </summary>
      public QmInspectResult InspectResult { get; set; }
      /// <summary>
      /// 检验处理方法
      /// </summary>
      public QmInspectHandle InspectHandle { get; set; }
      /// <summary>
      /// 图片路径集合
      /// </summary>
      public List<string>? ImagePaths { get; set; }
      /// <summary>
      /// 条码集合
      /// </summary>
      public List<QmInspectDeskSubmitBarcode> Barcodes { get; set; }
      /// <summary>
      /// Unlike the bill-based submissions, this input has no line, operator, equipment or rework
      /// fields. The inspected stock is identified only by InvId.
      /// </summary>
      public List<QmInspectDeskSubmitInspectEntryResult> InspectEntryResults { get; set; }
  }
