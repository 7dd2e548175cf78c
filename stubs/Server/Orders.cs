// Stand-in of the shop's server, orders and money: the order lines (active and history, with filters), line actions,
// and per office contract the balance that follows the orders and payments, payment links, saved cards and refunds.
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json.Linq;

namespace Brinovo.Server
{
    public static partial class ShopServer
    {
        static void MapOrders(IEndpointRouteBuilder api)
        {
            On(api, "GET,POST", "Order/{page:int}/{size:int}", q => OrderList(q, false));
            On(api, "GET,POST", "Order/History/{page:int}/{size:int}", q => OrderList(q, true));
            On(api, "PUT", "Order", q =>
            {
                var (o, l) = OrderLines(q.U).FirstOrDefault(x => Json.V(x.l, "RowID") == q["ItemId"]);
                if (l == null) return Error(404, "Строка заказа не найдена");
                if (Json.B(q.B, "Cancel"))
                {
                    if (Json.V(l, "ActionId") != "1") return Error(400, "Эту позицию уже нельзя отменить");
                    l["ActionId"] = "5";
                    l["ActionComments"] = "Отменено покупателем";
                    // An order with no part left: its delivery goes too.
                    if (o["Lines"].All(x => Json.V(x, "ActionId") == "5" || Json.V(x, "ProductId") == "")) foreach (var x in o["Lines"]) x["ActionId"] = "5";
                }
                else if (Json.B(q.B, "DelayOrderConfirm"))
                {
                    if (!Json.B(l, "NeedConfirm")) return Error(400, "Подтверждение не требуется");
                    l["NeedConfirm"] = false;
                    l["ActionComments"] = "Изменения подтверждены";
                }
                else return Error(400, "Не указано действие");
                return null;
            });
            On(api, "GET", "Order/{list}/Filter/{kind}", q =>
            {
                bool history = q.R("list").Equals("History", StringComparison.OrdinalIgnoreCase);
                if (q.R("kind").Equals("Action", StringComparison.OrdinalIgnoreCase))
                    return new JArray(S.All("Actions").Where(a => Json.B(a, "Final") == history).Select(a => Json.Pick(a, "ActionId", "ActionName")));
                return new JArray(OrderLines(q.U).Where(x => Final(x.l) == history).Select(x => Json.V(x.o, "OfficeId")).Distinct()
                    .Select(id => S.Find("Offices", "Id", id)).Where(f => f != null).Select(f => new JObject { ["OfficeId"] = f["Id"], ["Id"] = f["Id"], ["OfficeName"] = f["OfficeName"] }));
            });
            On(api, "GET", "Balance", q => new JObject
            {
                ["Items"] = new JArray(Contracts(q.U).Select(office =>
                {
                    var (orders, paid) = Sums(q.U, office);
                    double debt = orders - paid;
                    return new JObject
                    {
                        ["OfficeId"] = office, ["CompanyName"] = S.Find("Offices", "Id", office)["CompanyName"], ["ContractId"] = ContractId(q.U, office),
                        ["Balance"] = new JArray(new JArray("Сумма заказов", Json.Rub(orders)), new JArray("Оплачено", Json.Rub(paid)),
                            new JArray(debt >= 0 ? "К оплате" : "Переплата", Json.Rub(Math.Abs(debt)))),
                        ["DebtDifference"] = Math.Max(0, debt), ["CanRefund"] = debt < 0, ["isOfficeClosed"] = false, ["PaymentMethods"] = S.A("PaymentMethods")
                    };
                })),
                ["Bonus"] = Json.D(q.U, "Bonus") > 0 ? new JArray(new JObject { ["ExpiredDate"] = "31.12." + DateTime.Now.Year, ["ValueString"] = Json.D(q.U, "Bonus") + " бонусов" }) : new JArray()
            });
            On(api, "POST", "Balance/Payment/Url", q => PaymentUrl(q, q["ContractId"], q["PaymentId"], Json.D(q.B, "Amount")));
            On(api, "GET", "Balance/Payment/Url/{contract}/{payment}", q =>
            {
                string office = ContractOffice(q.U, q.R("contract"));
                var (orders, paid) = office == null ? (0, 0) : Sums(q.U, office);
                return PaymentUrl(q, q.R("contract"), q.R("payment"), orders - paid);
            });
            On(api, "GET", "Balance/Payment/App/{contract}/{payment}", q =>
            {
                if (ContractOffice(q.U, q.R("contract")) == null) return Error(404, "Договор не найден");
                JObject m = S.Find("PaymentMethods", "PaymentId", q.R("payment"));
                if (m == null || Json.V(m, "PaymentType") != "4") return Error(404, "Способ оплаты не найден");
                return new JObject { ["AuthKey"] = S.D["PayMerchantId"] };
            });
            On(api, "GET", "Balance/Bindings/{contract}", q => ContractOffice(q.U, q.R("contract")) == null ? Error(404, "Договор не найден") :
                new JObject { ["Items"] = new JArray(S.All("Bindings").Where(b => Json.V(b, "ContractId") == q.R("contract")).Select(b => Json.Pick(b, "CardId", "CardTitle", "Expirity"))) });
            On(api, "DELETE", "Balance/Bindings", q =>
            {
                JObject b = ContractOffice(q.U, q["ContractId"]) == null ? null : S.All("Bindings").FirstOrDefault(x => Json.V(x, "ContractId") == q["ContractId"] && Json.V(x, "CardId") == q["CardId"]);
                if (b == null) return Error(404, "Карта не найдена");
                b.Remove();
                return null;
            });
            On(api, "GET", "Balance/Refund/{contract}", q =>
            {
                string office = ContractOffice(q.U, q.R("contract"));
                if (office == null) return Error(404, "Договор не найден");
                var (orders, paid) = Sums(q.U, office);
                string over = Json.Rub(Math.Max(0, paid - orders));
                return new JObject
                {
                    ["Auto"] = new JObject { ["Available"] = Math.Max(0, paid - orders), ["AvailableStr"] = over },
                    ["Cashless"] = new JObject { ["AvailableStr"] = over, ["DocumentUrl"] = "img/refund_claim.png" },
                    ["Cash"] = new JObject { ["AvailableStr"] = over, ["DocumentUrl"] = "img/refund_claim.png" }
                };
            });
            On(api, "POST", "Balance/Refund/Auto", q =>
            {
                string office = ContractOffice(q.U, q["ContractId"]);
                if (office == null) return Error(404, "Договор не найден");
                var (orders, paid) = Sums(q.U, office);
                double sum = Json.D(q.B, "RefundSumm");
                if (sum <= 0 || sum > paid - orders) return Error(400, "Сумма возврата больше доступной");
                S.A("Payments").Add(new JObject { ["PayId"] = S.Next(), ["ContractId"] = q["ContractId"], ["Amount"] = -sum, ["PaymentType"] = "refund", ["Done"] = true, ["Date"] = Json.Iso(DateTime.Now) });
                return null;
            });
            On(api, "POST", "Balance/Refund/Claim", q =>
            {
                if (ContractOffice(q.U, q["ContractId"]) == null) return Error(404, "Договор не найден");
                byte[] file;
                try { file = Convert.FromBase64String(q["FileBytes"]); } catch (FormatException) { file = new byte[0]; }
                if (file.Length == 0) return Error(400, "Приложите фотографию подписанного заявления");
                S.A("Claims").Add(new JObject { ["ContractId"] = q["ContractId"], ["Size"] = file.Length, ["Date"] = Json.Iso(DateTime.Now) });
                return null;
            });
        }

        static IEnumerable<(JObject o, JObject l)> OrderLines(JObject u) =>
            S.Mine("Orders", u).OrderByDescending(o => Json.V(o, "OrderDate")).SelectMany(o => o["Lines"].OfType<JObject>().Select(l => (o, l)));

        static bool Final(JObject line) => Json.B(S.Find("Actions", "ActionId", Json.V(line, "ActionId")), "Final");

        static object OrderList(Req q, bool history)
        {
            var f = q.B.GetValue("Filters", StringComparison.OrdinalIgnoreCase) as JObject ?? new JObject();
            var actions = (f.GetValue("ActionIDs", StringComparison.OrdinalIgnoreCase) as JArray)?.Select(x => x.ToString()).ToList();
            DateTime from = Json.Date(f, "OrderStartDate"), to = Json.Date(f, "OrderEndDate");
            var match = OrderLines(q.U).Where(x =>
            {
                JObject p = S.Find("Products", "ProductId", Json.V(x.l, "ProductId"));
                DateTime date = Json.Date(x.o, "OrderDate");
                return (Json.V(f, "OrderId") == "" || Json.V(f, "OrderId") == Json.V(x.o, "OrderId"))
                    && (Json.V(f, "CarId") == "" || Json.V(f, "CarId") == Json.V(x.o, "CarId"))
                    && (Json.V(f, "OfficeId") == "" || Json.V(f, "OfficeId") == Json.V(x.o, "OfficeId"))
                    && (actions == null || actions.Count == 0 || actions.Contains(Json.V(x.l, "ActionId")))
                    && (from == DateTime.MinValue || date >= from.Date) && (to == DateTime.MinValue || date < to.Date.AddDays(1))
                    && (Json.V(f, "Description") == "" || (Json.V(p, "Description") + " " + Json.V(p, "PartNumber")).Contains(Json.V(f, "Description"), StringComparison.OrdinalIgnoreCase));
            }).ToList();
            // No order at all (active or history) fits: an empty answer, which the app shows as the empty list.
            if (match.Count == 0) return "";
            var rows = match.Where(x => Final(x.l) == history).ToList();
            int page = Math.Max(1, int.Parse(q.R("page"))), size = Math.Max(1, int.Parse(q.R("size")));
            return new JObject { ["Items"] = new JArray(rows.Skip((page - 1) * size).Take(size).Select(x => RowView(q.U, x.o, x.l))), ["RowsCount"] = rows.Count };
        }

        static JObject RowView(JObject u, JObject o, JObject l)
        {
            JObject p = S.Find("Products", "ProductId", Json.V(l, "ProductId")) ?? new JObject { ["PartNumber"] = "Доставка", ["Description"] = o["DeliveryName"] }, a = S.Find("Actions", "ActionId", Json.V(l, "ActionId"));
            var (orders, paid) = Sums(u, Json.V(o, "OfficeId"));
            int flags = (Json.V(l, "ActionId") == "1" ? 1 : 0) | (Json.B(l, "NeedConfirm") ? 2 : 0) | (!Final(l) && orders > paid ? 8 : 0);
            return new JObject
            {
                ["OrderId"] = o["OrderId"], ["OrderDate"] = o["OrderDate"], ["OfficeID"] = o["OfficeId"], ["OrderFlags"] = flags,
                ["Price"] = Json.Rub(Json.D(l, "Total")), ["BonusValue"] = l == o["Lines"].First ? Json.D(o, "Bonus") : 0,
                ["CatalogName"] = Brand(p), ["PartNumber"] = p["PartNumber"], ["PartName"] = p["PartNumber"], ["PriceValue"] = Json.D(l, "Total"), ["ProductId"] = p["ProductId"], ["CatalogId"] = p["CatalogId"], ["Description"] = p["Description"],
                ["Action"] = a["ActionName"], ["ActionId"] = a["ActionId"], ["Color"] = a["Color"], ["ActionComments"] = l["ActionComments"] ?? "",
                ["ExpectedDelivery"] = Json.Date(o, "OrderDate").AddDays(Json.D(l, "DeliveryDays")).ToString("dd.MM.yyyy"), ["DeliveryType"] = o["DeliveryName"],
                ["Count"] = l["Count"], ["RowID"] = l["RowID"], ["Point"] = S.Find("Points", "Address", Json.V(o, "Address")) is JObject pt ? new JObject { ["Id"] = pt["PointId"] }.ToString(Newtonsoft.Json.Formatting.None) : "", ["Barcode"] = p["Barcode"] ?? "", ["SourceId"] = "", ["LaxCat"] = ""
            };
        }

        // One contract per office the user deals with: the main office and every office of an order.
        static IEnumerable<string> Contracts(JObject u) =>
            new[] { Json.V(u, "OfficeId") }.Concat(S.Mine("Orders", u).Select(o => Json.V(o, "OfficeId"))).Distinct().Where(id => S.Find("Offices", "Id", id) != null);

        static string ContractId(JObject u, string office) => office + "-" + Json.V(u, "UserId");

        static string ContractOffice(JObject u, string contract) => Contracts(u).FirstOrDefault(o => ContractId(u, o) == contract);

        static (double orders, double paid) Sums(JObject u, string office)
        {
            double orders = S.Mine("Orders", u).Where(o => Json.V(o, "OfficeId") == office).Sum(o =>
            {
                var live = o["Lines"].Where(l => Json.V(l, "ActionId") != "5").ToList();
                return live.Count == 0 ? 0 : live.Sum(l => Json.D(l, "Total")) - Json.D(o, "Bonus");
            });
            double paid = S.All("Payments").Where(p => Json.B(p, "Done") && Json.V(p, "ContractId") == ContractId(u, office)).Sum(p => Json.D(p, "Amount"));
            return (orders, paid);
        }

        static object PaymentUrl(Req q, string contract, string paymentId, double amount)
        {
            if (ContractOffice(q.U, contract) == null) return Error(404, "Договор не найден");
            JObject m = S.Find("PaymentMethods", "PaymentId", paymentId);
            if (m == null) return Error(404, "Способ оплаты не найден");
            if (amount <= 0) return Error(400, "Нет суммы к оплате");
            string id = S.Next();
            S.A("Payments").Add(new JObject { ["PayId"] = id, ["ContractId"] = contract, ["Amount"] = amount, ["PaymentType"] = m["PaymentType"], ["Done"] = false });
            return new JObject { ["RedirectUrl"] = q.Base + "/pay/" + id };
        }
    }
}
