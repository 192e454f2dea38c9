/*
 * Finds BOM detail rows whose quote status is 过期 and that have not been reminded in the last 12
 * hours, and renders them into one HTML email built from message template 1014. Each distinct
 * BomNo becomes one #Item# block, and each of its detail rows becomes one #Row# line inside that
 * block. After the single email is sent, the reminder time of every included detail row is
 * stamped, which moves it out of the next run's selection window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Common.Helper;
using Valrelio.ScheduledTaskSystem.Repository;
using Valrelio.ScheduledTaskSystem.Service.IService;
using Microsoft.Extensions.Logging;
using Valrelio.ScheduledTaskSystem.Model.Entity.JAKMS_New;
using Valrelio.ScheduledTaskSystem.Model.Enum;
using SqlSugar;
using System.Text.RegularExpressions;

namespace Valrelio.ScheduledTaskSystem.Service.Service
{
    public class NoQuotationReminderService : INoQuotationReminderService
    {
        private readonly ILogger<NoQuotationReminderService> _logger;
        /// <summary>
        /// Shared database context used for the query, both template and mailbox lookups, and the
        /// final timestamp update.
        /// </summary>
        private readonly StoreDbContext _dbContext;

        public NoQuotationReminderService(ILogger<NoQuotationReminderService> logger, StoreDbContext dbContext)
        {
            _logger = logger;
            _dbContext = dbContext;
        }

        /// <summary>
        /// Does nothing when no rows qualify, so no email is sent and no row is updated.
        /// </summary>
        public async Task EmailReminder()
        {
            // The right join keeps every qualifying detail row and attaches its master fields.
            // Rows with Status -1 are skipped, and the 12-hour check stops a row from being
            // reminded again until that much time has passed.
            var bomList = await _dbContext.BomMaster.AsQueryable()
                .RightJoin<BomDetail>((bm, bd) => bm.BMID == bd.BMID)
                .LeftJoin<AdminUser>((bm, bd, saler) => bm.SalerID == saler.UserID)
                .Where((bm, bd) => bd.Status != -1 && bd.QuoteStatus == QuoteStatus.过期.ToString() && DateTime.Now - bd.LastNoQuotationReminderTime > TimeSpan.FromHours(12))
                .Select((bm, bd, saler) => new
                {
                    bm.BMID,
                    bm.BomNo,
                    bm.BomDate,
                    bm.CompanyName,
                    bm.Country,
                    bm.Contact,
                    bm.Email,
                    bm.Telephone,
                    bm.Remark,
                    saler.UserName,
                    saler.NickName,
                    BomDetail = bd
                })
                .ToListAsync();

            if (bomList != null && bomList.Count > 0)
            {
                //获取邮件信息
                MessageTemplate messageTemplate = await _dbContext.MessageTemplate.GetFirstAsync(m => m.TemplateCode == "1014");
                // Throws before any mail is sent or any row is stamped, so the rows stay eligible
                // for the next run.
                if (messageTemplate == null) { throw new Exception("不存在编号为1014的邮件模板！"); }

                // The greedy [\s\S]* spans from the first marker to the last one, across line
                // breaks, so each template section is taken whole, markers included.
                Regex rfqItemRegex = new Regex(@"#Item#[\s\S]*#Item#");
                Regex rfqDetailItemRegex = new Regex(@"#Row#[\s\S]*#Row#");
                // If a marker pair is missing, Match gives an empty Value, and that section
                // renders as nothing.
                string rfqItemTemplate = rfqItemRegex.Match(messageTemplate.TemplateContent).Value;
                string rfqDetailItemTemplate = rfqDetailItemRegex.Match(messageTemplate.TemplateContent).Value;

                //根据BomNo分组并归类
                var bomGroupList = bomList.GroupBy(b => b.BomNo).ToList();

                StringBuilder rfqItemStringBuilder = new StringBuilder();
                List<Guid> bomDetailIdList = new List<Guid>();
                // Header fields come from the group's first row, because every row in a group
                // shares the same BomNo. For example, two BOMs with three rows in total give two
                // item blocks and three detail lines.
                bomGroupList.ForEach(group =>
                {
                    //模板基础部分
                    var model = group.First();
                    // Text fields are HTML-encoded before insertion. Only the #Item# markers are
                    // stripped here; the #Row# section is replaced later.
                    string rfqItemHTML = rfqItemTemplate.Replace("{{Saler}}", WebUtility.HtmlEncode(model.NickName + "(" + model.UserName + ")"))
                        .Replace("{{BomNo}}", WebUtility.HtmlEncode(model.BomNo))
                        .Replace("{{CompanyName}}", WebUtility.HtmlEncode(model.CompanyName))
                        .Replace("{{Country}}", WebUtility.HtmlEncode(model.Country))
                        .Replace("{{Contact}}", WebUtility.HtmlEncode(model.Contact))
                        .Replace("{{Email}}", WebUtility.HtmlEncode(model.Email))
                        .Replace("{{Phone}}", WebUtility.HtmlEncode(model.Telephone))
                        .Replace("{{Remark}}", WebUtility.HtmlEncode(model.Remark))
                        .Replace("#Item#", "");
                    //明细部分
                    StringBuilder rfqDetailItemStringBuilder = new StringBuilder();
                    // Each detail row fills its own copy of the row template, and the copies are
                    // joined in query order.
                    group.ToList().ForEach(gItem =>
                    {
                        rfqDetailItemStringBuilder.Append(rfqDetailItemTemplate.Replace("{{PartNo}}", WebUtility.HtmlEncode(gItem.BomDetail.PartNo))
                                .Replace("{{MFG}}", WebUtility.HtmlEncode(gItem.BomDetail.MFG))
                                .Replace("{{Package}}", WebUtility.HtmlEncode(gItem.BomDetail.Package))
                                .Replace("{{DateCode}}", WebUtility.HtmlEncode(gItem.BomDetail.DateCode))
                                .Replace("{{InquireQty}}", gItem.BomDetail.InquireQty.ToString())
                                .Replace("{{TargetPrice}}", gItem.BomDetail.TargetPrice.ToString())
                                .Replace("#Row#", ""));
                        // Collects the IDs of every row included in the email, so that exactly
                        // those rows are stamped afterwards.
                        bomDetailIdList.Add(gItem.BomDetail.BDID);
                    });
                    // Swaps the whole #Row# section of this BOM's block for the concatenated row
                    // HTML.
                    rfqItemStringBuilder.Append(rfqDetailItemRegex.Replace(rfqItemHTML, rfqDetailItemStringBuilder.ToString()));
                });

                //获取邮件信息，发送邮件
                Mailbox m = await _dbContext.Mailbox.GetFirstAsync(m => m.Email == "support@mail.example");
                // One email carries all BOMs. The whole #Item# section of the template is replaced
                // by the concatenated item blocks.
                await MailHelper.SendEmail(m.Server, m.Port, m.IsSSL, m.Email, m.Password, "info@mail.example", messageTemplate.TemplateTitle, rfqItemRegex.Replace(messageTemplate.TemplateContent, rfqItemStringBuilder.ToString()));
                // Runs only after SendEmail completes. If sending throws, the rows keep their old
                // timestamps and are picked up again on the next run.
                await _dbContext.BomDetail.UpdateAsync(b => new BomDetail { LastNoQuotationReminderTime = DateTime.Now }, b => bomDetailIdList.Contains(b.BDID));
            }
        }
    }
}
