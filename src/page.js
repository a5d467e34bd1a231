/*
 * The Field Guide's page script. WebPage installs it into the game's web UI and then calls
 * window.__slfieldguide.setup(view), toggle() and lookup(), with the chrome's words for the game's
 * language set in window.__slfieldguideWords before every call. It draws the HUD button, the guide
 * window (title bar, the site in a frame, the download bar) and a compact guide in the game's
 * phone, and tells the plugin what happens through window.vuplex.postMessage('slmod|fieldguide|'
 * + body). Rects go out as "x,y,w,h", fractions of the page from its top left. Installing it again
 * keeps what is there and only says ready again.
 */
(function () {
  'use strict';

  function post(body) {
    if (window.vuplex) window.vuplex.postMessage('slmod|fieldguide|' + body);
  }

  if (window.__slfieldguide) {
    post('ready');
    return;
  }

  // Until the first setup the window sits where the plugin's default layout puts it.
  let view = { base: null, layout: { x: 0.6, y: 0.08, w: 0.36, h: 0.8 }, textSize: 80, tip: '', bar: null };
  let isShown = false;
  // 'normal', 'min' (only the title bar) or 'max' (the whole screen).
  let mode = 'normal';
  let drag = null;
  let pointer = null;
  const reported = {};

  function word(key) {
    const words = window.__slfieldguideWords || {};
    return words[key] || key;
  }

  // Its own trouble is reported once per kind, so a page without a HUD does not flood the log.
  function diag(text) {
    if (reported[text]) return;
    reported[text] = true;
    post('diag|' + text);
  }

  function make(tag, className, attributes) {
    const node = document.createElement(tag);
    if (className) node.className = className;
    Object.keys(attributes || {}).forEach(function (name) { node.setAttribute(name, attributes[name]); });
    return node;
  }

  function button(act, text, tipKey) {
    const node = make('button', 'slfg-button', { 'data-act': act });
    node.textContent = text;
    if (tipKey) node.setAttribute('data-tip', tipKey);
    return node;
  }

  function isLoopback(base) {
    return /^http:\/\/(127\.0\.0\.1|localhost)(:|\/|$)/.test(base || '');
  }

  function rectText(node) {
    const r = node.getBoundingClientRect();
    return [r.left / innerWidth, r.top / innerHeight, r.width / innerWidth, r.height / innerHeight]
      .map(function (n) { return n.toFixed(4); }).join(',');
  }

  // A frame on the site with its own way back: the window has one, the phone another.
  function Guide(root) {
    const frame = make('iframe', 'slfg-frame');
    const need = make('div', 'slfg-need', { 'data-word': 'needCopy' });
    const bar = make('div', 'slfg-download');
    const guide = { path: '/', history: [], base: undefined, frame: frame, need: need, bar: bar };
    bar.onclick = function () { post('download'); };
    guide.open = function (path) {
      guide.history.push(guide.path);
      guide.path = path;
      guide.load(true);
    };
    guide.back = function () {
      if (guide.history.length) {
        guide.path = guide.history.pop();
        guide.load(true);
      }
    };
    // The frame is drawn at the text size: zoomed, and made larger by as much so it still fills.
    guide.load = function (force) {
      const scale = view.textSize / 100;
      frame.style.zoom = scale;
      frame.style.width = frame.style.height = (100 / scale) + '%';
      frame.hidden = view.base == null;
      need.hidden = view.base != null;
      bar.hidden = view.bar == null;
      bar.textContent = view.bar || '';
      if (view.base != null && (force || guide.base !== view.base)) frame.src = view.base + guide.path;
      guide.base = view.base;
    };
    root.appendChild(frame);
    root.appendChild(need);
    return guide;
  }

  const style = make('style');
  style.textContent = [
    '#slfg-window{position:fixed;z-index:9000;display:flex;box-sizing:border-box;flex-direction:column;background:#1d2026;color:#eee;',
    'border:1px solid #556;border-radius:6px;box-shadow:0 4px 18px #0008;font:13px sans-serif;overflow:hidden}',
    '#slfg-window[hidden],.slfg-guide [hidden],#slfg-window [hidden]{display:none}',
    '.slfg-titlebar{display:flex;align-items:center;gap:4px;padding:3px 6px;cursor:move;user-select:none;background:#2a2f38}',
    '.slfg-title{flex:1;font-weight:bold}.slfg-source{opacity:.7;margin:0 4px}',
    '.slfg-button{font:inherit;color:inherit;background:#3a404c;border:0;border-radius:3px;padding:2px 7px;cursor:pointer}',
    '.slfg-body{flex:1;position:relative;overflow:hidden;background:#fff}',
    '.slfg-frame{border:0;display:block;background:#fff}',
    '.slfg-need{padding:16px;color:#222}',
    '.slfg-download{padding:6px 8px;background:#2d6a4f;cursor:pointer;text-align:center}',
    '.slfg-corner{position:absolute;right:0;bottom:0;width:14px;height:14px;cursor:nwse-resize}',
    '.slfg-guide{flex:1;display:flex;flex-direction:column;min-height:0}',
    '.slfg-guide .slfg-body{flex:1}.slfg-guide .slfg-titlebar{cursor:default}',
  ].join('');
  document.head.appendChild(style);

  // The window.
  const win = make('div', '', { id: 'slfg-window' });
  win.hidden = true;
  const titlebar = make('div', 'slfg-titlebar');
  const title = make('span', 'slfg-title', { 'data-word': 'title' });
  const source = make('span', 'slfg-source');
  const maximize = button('max', '□');
  [title, button('back', '‹', 'back'), button('home', '⌂', 'home'), button('smaller', 'A-', 'smaller'),
    button('bigger', 'A+', 'bigger'), source, button('min', '_', 'minimize'), maximize, button('close', '×', 'close')]
    .forEach(function (node) { titlebar.appendChild(node); });
  const body = make('div', 'slfg-body');
  const main = Guide(body);
  const corner = make('div', 'slfg-corner');
  win.appendChild(titlebar);
  win.appendChild(body);
  win.appendChild(main.bar);
  win.appendChild(corner);
  document.body.appendChild(win);

  titlebar.onclick = function (event) {
    const act = event.target.getAttribute('data-act');
    if (act === 'back') main.back();
    else if (act === 'home') main.open('/');
    else if (act === 'smaller') post('textsize|' + (view.textSize - 10));
    else if (act === 'bigger') post('textsize|' + (view.textSize + 10));
    else if (act === 'min') setMode(mode === 'min' ? 'normal' : 'min');
    else if (act === 'max') setMode(mode === 'max' ? 'normal' : 'max');
    else if (act === 'close') hide();
  };

  function setMode(next) {
    mode = next;
    place();
    report();
  }

  function place() {
    const layout = mode === 'max' ? { x: 0, y: 0, w: 1, h: 1 } : view.layout;
    win.style.left = layout.x * 100 + '%';
    win.style.top = layout.y * 100 + '%';
    win.style.width = layout.w * 100 + '%';
    win.style.height = mode === 'min' ? 'auto' : layout.h * 100 + '%';
    body.hidden = mode === 'min';
    main.bar.hidden = mode === 'min' || view.bar == null;
    maximize.setAttribute('data-tip', mode === 'max' ? 'restore' : 'maximize');
  }

  function report() {
    if (isShown && !drag) post('shown|' + rectText(win));
  }

  function show() {
    isShown = true;
    win.hidden = false;
    main.load(false);
    place();
    report();
  }

  function hide() {
    isShown = false;
    win.hidden = true;
    post('hidden');
  }

  // Title-bar drag and corner resize: the frame lets the pointer through while one is under way.
  function startDrag(event, isResize) {
    if (event.button !== 0 || event.target.getAttribute('data-act') || mode !== 'normal') return;
    const r = win.getBoundingClientRect();
    drag = { x: event.clientX, y: event.clientY, rect: r, isResize: isResize };
    main.frame.style.pointerEvents = 'none';
    event.preventDefault();
  }
  titlebar.addEventListener('mousedown', function (event) { startDrag(event, false); });
  corner.addEventListener('mousedown', function (event) { startDrag(event, true); });

  document.addEventListener('mousemove', function (event) {
    pointer = { x: event.clientX, y: event.clientY };
    if (!drag) return;
    const dx = event.clientX - drag.x;
    const dy = event.clientY - drag.y;
    const r = drag.rect;
    if (drag.isResize) {
      win.style.width = (r.width + dx) / innerWidth * 100 + '%';
      win.style.height = (r.height + dy) / innerHeight * 100 + '%';
    } else {
      win.style.left = (r.left + dx) / innerWidth * 100 + '%';
      win.style.top = (r.top + dy) / innerHeight * 100 + '%';
    }
    post('dragging');
  }, true);

  // A pointer that leaves the page is over nothing of it.
  document.addEventListener('mouseout', function (event) {
    if (!event.relatedTarget) pointer = null;
  }, true);

  document.addEventListener('mouseup', function () {
    if (!drag) return;
    drag = null;
    main.frame.style.pointerEvents = '';
    post('moved|' + rectText(win));
    report();
  }, true);

  setInterval(report, 1000);

  // The HUD button, in the game's HUD bar; the HUD can be drawn anew, so it is looked for on every call.
  const hudButton = button('toggle', '');
  hudButton.onclick = function () { post('toggle'); };

  function mountHud() {
    const hud = document.querySelector('#hud');
    if (!hud) diag('no HUD found, the Field Guide button is missing');
    else if (hudButton.parentNode !== hud) hud.appendChild(hudButton);
  }

  // The compact guide in the game's phone, mounted when the phone opens.
  const compact = make('div', 'slfg-guide');
  const compactBar = make('div', 'slfg-titlebar');
  [button('back', '‹', 'back'), button('home', '⌂', 'home'), button('expand', '⤢', 'expand')]
    .forEach(function (node) { compactBar.appendChild(node); });
  const compactBody = make('div', 'slfg-body');
  const pocket = Guide(compactBody);
  compact.appendChild(compactBar);
  compact.appendChild(compactBody);
  compact.appendChild(pocket.bar);
  compactBar.onclick = function (event) {
    const act = event.target.getAttribute('data-act');
    if (act === 'back') pocket.back();
    else if (act === 'home') pocket.open('/');
    else if (act === 'expand') {
      main.open(pocket.path);
      if (!isShown) show();
    }
  };
  let phone = null;
  let isPhoneOpen = false;

  function checkPhone() {
    const open = !!phone && phone.getClientRects().length > 0;
    if (open === isPhoneOpen) return;
    isPhoneOpen = open;
    if (open) {
      if (compact.parentNode !== phone) phone.appendChild(compact);
      pocket.load(false);
      relabel();
    }
    post('phone|' + (open ? 1 : 0));
  }

  function mountPhone() {
    const found = document.querySelector('#phone');
    if (!found) return diag('no phone found, the guide is not in the phone');
    if (found === phone) return;
    phone = found;
    new MutationObserver(checkPhone).observe(phone, { attributes: true });
    checkPhone();
  }

  // Static labels from the words set before every call; the tip comes with the view.
  function relabel() {
    source.setAttribute('data-word', isLoopback(view.base) ? 'offline' : 'online');
    [win, compact].forEach(function (root) {
      root.querySelectorAll('[data-word]').forEach(function (node) { node.textContent = word(node.getAttribute('data-word')); });
      root.querySelectorAll('[data-tip]').forEach(function (node) { node.title = word(node.getAttribute('data-tip')); });
    });
    hudButton.textContent = word('title');
    hudButton.title = view.tip;
  }

  function mount() {
    mountHud();
    mountPhone();
    relabel();
  }

  function target() {
    const node = pointer && document.elementFromPoint(pointer.x, pointer.y);
    return node && node.closest('[data-item],[data-place]');
  }

  window.__slfieldguide = {
    setup: function (next) {
      view = next;
      mount();
      main.load(false);
      pocket.load(false);
      place();
    },
    toggle: function () {
      mount();
      if (isShown) hide();
      else show();
    },
    lookup: function () {
      mount();
      const found = target();
      if (!found) return window.__slfieldguide.toggle();
      const item = found.getAttribute('data-item');
      main.open(item ? '/items/' + item : '/places/' + found.getAttribute('data-place'));
      if (!isShown) show();
    },
  };
  mount();
  place();
  post('ready');
})();
