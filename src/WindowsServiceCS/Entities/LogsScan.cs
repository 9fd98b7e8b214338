/*
 * Holds one LogsScan row as Program reads it: source folders, destination roots, per-format sync
 * flags, scheduled times and delete-after-copy flags for the PDF, TIFF and PDF ChinhLy passes,
 * tied to one machine by HardwareID; Program treats a null Text1 column as a pending TIFF pass.
 */
using System;

namespace WindowsServiceCS.Entities
{
    public class LogsScan
    {
        public Guid ID { get; set; }
        public Guid? UserID { get; set; }
        public DateTime Ngay { get; set; }
        public int SoFilePDF { get; set; }
        public int SoFileTIFF { get; set; }
        public string PathPDF { get; set; }
        public string PathTIFF { get; set; }
        public string HardwareID { get; set; }
        public string Text1 { get; set; }
        public decimal Value1 { get; set; }

        // PDF properties
        public string Path_MauChu_PDF { get; set; }
        public bool DongBoLapTucPDF { get; set; }
        public bool DongBoTheoLichPDF { get; set; }
        /// <summary>
        /// Parsed by TimeSpan.Parse and compared with the current time of day, so it must read like
        /// "17:30"; text that fails to parse leaves the row pending.
        /// </summary>
        public string GioDongBoPDF { get; set; }
        public bool XoaDuLieuTrenLocalPDF { get; set; }

        // TIFF properties
        public string Path_MauChu_TIFF { get; set; }
        public bool DongBoLapTucTIFF { get; set; }
        public bool DongBoTheoLichTIFF { get; set; }
        public string GioDongBoTIFF { get; set; }
        public bool XoaDuLieuTrenLocalTIFF { get; set; }

        // PDF ChinhLy properties
        public string Path_MauChu_PDF_ChinhLy { get; set; }
        public string PathPDFChinhLy { get; set; }
        public bool DongBoLapTucPDF_ChinhLy { get; set; }
        public bool DongBoTheoLichPDF_ChinhLy { get; set; }
        public string GioDongBoPDF_ChinhLy { get; set; }
        public bool XoaDuLieuTrenLocalPDF_ChinhLy { get; set; }

        public DateTime LastUpdated { get; set; }
    }
}
