// The designed receipt: LorbeniaReceipt.raster(payload) draws what ReceiptPayload.Build hands it
// on a canvas the paper's width in dots, in the order the text receipt prints it, and answers
// { width, height, data }: data is base64 of a 1-bit bitmap, rows of (width + 7) / 8 bytes,
// most significant bit first, 1 = black.
var LorbeniaReceipt = (function () {
  var WORDS = {
    en: { time: "Time", ref: "Ref", order: "Order", cashier: "Cashier", customer: "Customer", walkin: "Walk-in",
      type: "Type", table: "Table", qty: "Qty", item: "Item", amount: "Amount", subtotal: "Subtotal", tax: "Tax",
      discount: "Discount", shipping: "Shipping", service: "Service", rounding: "Rounding", total: "Total",
      method: "Method", paid: "Paid", received: "Received", change: "Change", balance: "Balance due", thanks: "Thank you!",
      cash: "Cash", card: "Card", qris: "QRIS", bank_transfer: "Bank transfer", digital_wallet: "Digital wallet",
      cheque: "Cheque", gift_card: "Gift card" },
    id: { time: "Waktu", ref: "No", order: "Order", cashier: "Kasir", customer: "Pelanggan", walkin: "Umum",
      type: "Jenis", table: "Meja", qty: "Qty", item: "Barang", amount: "Jumlah", subtotal: "Subtotal", tax: "Pajak",
      discount: "Diskon", shipping: "Ongkir", service: "Layanan", rounding: "Pembulatan", total: "Total",
      method: "Metode", paid: "Dibayar", received: "Diterima", change: "Kembalian", balance: "Sisa tagihan", thanks: "Terima kasih!",
      cash: "Tunai", card: "Kartu", qris: "QRIS", bank_transfer: "Transfer bank", digital_wallet: "Dompet digital",
      cheque: "Cek", gift_card: "Kartu hadiah" }
  };
  // The template's flags as ReceiptStyle reads them: a field it does not set takes its default.
  var ON = { h_logo: 1, h_name: 1, h_address: 1, h_city: 1, h_phone: 1, h_receipt_no: 1, h_time: 1, h_seq: 1,
    h_cashier: 1, h_customer: 1, b_unit_price: 1 };
  var DOTS = { "58": 384, "76": 480, "80": 576 };
  var SIZE = 24, GAP = 6;

  function raster(payload) {
    var r = payload.receipt, s = payload.style, f = s.format || {}, w = WORDS[payload.locale] || WORDS.en;
    var fields = s.fields || {};
    var on = function (k) { var v = fields[k]; return v === undefined ? !!ON[k] : v === true || v === "true"; };
    var has = function (t) { return t !== undefined && t !== null && String(t).trim().length > 0; };
    var money = function (minor) {
      var d = f.decimals || 0, up = f.rounding_mode === "top" ? Math.ceil : f.rounding_mode === "bottom" ? Math.floor : Math.round;
      var major = up(Math.abs(minor) / Math.pow(10, 2 - d)) / Math.pow(10, d);
      var value = major.toLocaleString(f.number_format === "id" ? "id-ID" : "en-US", { minimumFractionDigits: d, maximumFractionDigits: d });
      var sym = { IDR: "Rp", USD: "$", MYR: "RM", SGD: "S$", EUR: "\u20ac" }[f.currency] || f.currency || "Rp";
      var style = f.currency_format;
      return (minor < 0 ? "-" : "") + (style === "after" ? value + sym : style === "before_space" ? sym + " " + value
        : style === "dot" ? sym + ". " + value : sym + value);
    };
    var pay = function (m) { return w[String(m).toLowerCase()] || m; };
    var width = DOTS[s.paper] || 576;
    var rows = [];
    var line = function (left, right, o) { rows.push({ left: String(left || ""), right: right || "", o: o || {} }); };
    var meta = function (label, value) { if (has(value)) line(label, String(value)); };
    var rule = function () { rows.push({ rule: true }); };

    var mid = function (t, o) { if (has(t)) line(t, "", o || { center: 1 }); };
    if (on("h_name")) mid(r.store, { center: 1, bold: 1, scale: 2 });
    if (on("h_address")) mid(s.address);
    mid([on("h_city") ? s.city : "", on("h_country") ? s.country : ""].filter(has).join(", "));
    if (on("h_phone")) mid(s.phone);
    if (on("h_email")) mid(s.email);
    rule();
    var seq = /-(\d+)$/.exec(r.no_ref || "");
    if (on("h_time")) meta(w.time, r.at);
    if (on("h_receipt_no")) meta(w.ref, r.no_ref);
    if (on("h_seq") && seq) meta(w.order, String(Number(seq[1])));
    if (on("h_cashier")) meta(w.cashier, r.cashier);
    if (on("h_customer")) meta(w.customer, has(r.customer) ? r.customer : w.walkin);
    if (on("h_order_type")) meta(w.type, r.order_type);
    meta(w.table, r.table);
    rule();
    line(w.qty + "  " + w.item, w.amount, { bold: 1 });
    (r.lines || []).forEach(function (l) {
      var qty = Number(l.qty).toLocaleString("en-US", { maximumFractionDigits: 3 }) + (l.packed && has(l.unit) ? " " + l.unit + " x" : "x");
      line(qty + " " + l.name, money(l.total));
      if (on("b_unit_price")) line("    @ " + money(l.price) + (has(l.unit) ? "/" + l.unit : ""));
      (l.modifiers || []).forEach(function (m) { line("  + " + m.name, m.price > 0 ? money(m.price) : ""); });
      (l.serials || []).forEach(function (n) { line("    SN " + n); });
      if (l.discount > 0) line("    " + w.discount, "-" + money(l.discount));
    });
    rule();
    line(w.subtotal, money(r.subtotal));
    if (r.tax) line(has(s.tax_name) ? s.tax_name : w.tax, money(r.tax));
    if (r.discount) line(w.discount, "-" + money(r.discount));
    if (r.shipping) line(w.shipping, money(r.shipping));
    if (r.service) line(has(r.service_label) ? r.service_label : w.service, money(r.service));
    if (r.rounding) line(w.rounding, money(r.rounding));
    line(w.total, money(r.total), { bold: 1, scale: 1.5 });
    var payments = r.payments || [];
    if (payments.length === 1) line(w.method, pay(payments[0].method));
    else payments.forEach(function (p) { line(pay(p.method), money(p.amount)); });
    line(payments.length === 1 && String(payments[0].method).toLowerCase() === "cash" ? w.received : w.paid, money(r.paid));
    if (r.change > 0) line(w.change, money(r.change));
    if (r.total > r.paid) line(w.balance, money(r.total - r.paid));
    rule();
    [r.note, w.thanks, on("f_notes") ? fields.f_notes_text : "", on("f_custom") ? fields.f_custom_text : "",
      s.watermark ? "Dibuat dengan Lorbenia" : ""].forEach(function (t) { mid(t); });

    return logo(on("h_logo") ? s.logo_url : "").then(function (img) { return draw(width, img, rows); });
  }

  function logo(url) {
    return new Promise(function (done) {
      if (!url) return done(null);
      var img = new Image();
      img.onload = function () { done(img); };
      img.onerror = function () { done(null); };
      img.src = url;
    });
  }

  // Lays the rows out (long texts wrap onto more lines), paints them black on white and packs the bits.
  function draw(width, img, rows) {
    var canvas = document.createElement("canvas"), g = canvas.getContext("2d");
    var font = function (o) { return (o.bold ? "bold " : "") + Math.round(SIZE * (o.scale || 1)) + "px sans-serif"; };
    var lw = img ? Math.min(width, img.width) : 0, lh = img ? Math.round(img.height * lw / img.width) : 0;
    var out = [], y = lh ? lh + GAP : 0;
    rows.forEach(function (x) {
      if (x.rule) { out.push({ rule: true, y: y + SIZE / 2 }); y += SIZE; return; }
      g.font = font(x.o);
      // Leading spaces indent the text, half a character each, as the text receipt's columns do.
      var words = x.left.trim().split(" "), indent = (x.left.length - x.left.trimStart().length) * SIZE / 2, text = "";
      var room = width - indent - (x.right ? g.measureText(x.right).width + SIZE : 0);
      var height = Math.round(SIZE * (x.o.scale || 1)) + GAP, parts = [];
      words.forEach(function (word) {
        var next = text ? text + " " + word : word;
        if (text && g.measureText(next).width > room) { parts.push(text); text = word; } else text = next;
      });
      parts.push(text);
      parts.forEach(function (t, i) {
        out.push({ text: t, right: i === parts.length - 1 ? x.right : "", o: x.o, y: y, indent: indent });
        y += height;
      });
    });
    canvas.width = width;
    canvas.height = Math.max(1, Math.ceil(y + GAP));
    g.fillStyle = "#fff";
    g.fillRect(0, 0, canvas.width, canvas.height);
    if (img) g.drawImage(img, (width - lw) / 2, 0, lw, lh);
    g.fillStyle = "#000";
    g.textBaseline = "top";
    out.forEach(function (x) {
      if (x.rule) { g.fillRect(0, x.y - 1, width, 2); return; }
      g.font = font(x.o);
      g.textAlign = x.o.center ? "center" : "left";
      g.fillText(x.text, x.o.center ? width / 2 : x.indent, x.y);
      if (x.right) { g.textAlign = "right"; g.fillText(x.right, width, x.y); }
    });
    var pixels = g.getImageData(0, 0, canvas.width, canvas.height).data, stride = (width + 7) >> 3;
    var bits = new Uint8Array(stride * canvas.height), text = "";
    for (var row = 0; row < canvas.height; row++)
      for (var col = 0; col < width; col++) {
        var p = (row * width + col) * 4;
        if (pixels[p] * 0.299 + pixels[p + 1] * 0.587 + pixels[p + 2] * 0.114 < 128) bits[row * stride + (col >> 3)] |= 128 >> (col & 7);
      }
    for (var i = 0; i < bits.length; i += 8192) text += String.fromCharCode.apply(null, bits.subarray(i, i + 8192));
    return { width: width, height: canvas.height, data: btoa(text) };
  }

  return { raster: raster };
})();
