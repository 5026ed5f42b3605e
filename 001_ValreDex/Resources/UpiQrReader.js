// Reads the UPI QR from the payment checkout page for the customer display: window.ParkingQr.read()
// returns {session, state, seconds, image, health} as JSON text, also posted to the desktop on change.
(function () {
  if (window.ParkingQr) return;
  var session = '__PARKING_QR_SESSION__', last = '';
  function visible(e) { var r = e.getBoundingClientRect(); return r.width > 0 && r.height > 0 && getComputedStyle(e).visibility !== 'hidden'; }
  function qrElement() {
    var best = null, size = 0;
    Array.prototype.forEach.call(document.querySelectorAll('img,canvas'), function (e) {
      var w = e.naturalWidth || e.width, h = e.naturalHeight || e.height;
      if (w >= 64 && Math.abs(w - h) <= 2 && w * h > size && visible(e)) { best = e; size = w * h; }
    });
    return best;
  }
  function png(e) {
    try {
      if (e.tagName === 'CANVAS') return e.toDataURL('image/png');
      var c = document.createElement('canvas'); c.width = e.naturalWidth; c.height = e.naturalWidth;
      c.getContext('2d').drawImage(e, 0, 0, c.width, c.height); return c.toDataURL('image/png');
    } catch (x) { return ''; }
  }
  function read() {
    var body = document.body ? document.body.innerText : '', timer = body.match(/\b(\d{1,2}):([0-5]\d)\b/);
    var seconds = timer ? +timer[1] * 60 + +timer[2] : 0, e = qrElement();
    var state = /(checkout|link|session|payment)[^.\n]{0,20}expired/i.test(body) ? 'checkout_expired'
      : /qr[^.\n]{0,20}expired/i.test(body) || (timer && seconds === 0) ? 'qr_expired' : 'ready';
    var result = {
      session: session, state: state, seconds: seconds, image: e && state === 'ready' ? png(e) : '',
      health: { imageWidth: e ? e.naturalWidth || e.width : 0, imageHeight: e ? e.naturalHeight || e.height : 0, timerFound: !!timer, timerValid: seconds > 0 && seconds <= 900, imageVisible: !!e }
    };
    if (result.image.length > 180000) result.image = '';
    return JSON.stringify(result);
  }
  window.ParkingQr = { read: read };
  setInterval(function () {
    try { var value = read(); if (value !== last && window.chrome && chrome.webview) { last = value; chrome.webview.postMessage(value); } } catch (x) { }
  }, 1000);
})();
