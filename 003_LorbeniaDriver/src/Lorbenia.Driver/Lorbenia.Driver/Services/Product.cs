namespace Lorbenia.Driver.Services;

// 商品の一行(ラベルに載せる値)。
public sealed record Product(string Id, string Code, string Name, long Price, string Unit);

// 商品一覧の一頁。
public sealed record ProductPage(IReadOnlyList<Product> Products, int Total, MoneyFormat Format);
