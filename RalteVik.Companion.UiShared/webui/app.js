/*
 * The companion's page. It talks to the C# controller only through JSON messages: messages in
 * arrive through window.__raltevikDispatch (Linux shell) or chrome.webview 'message' events
 * (WebView2); commands go out through window.chrome.webview.postMessage (the Linux shell injects
 * a shim that provides it). Field names follow UiBridge and BridgeMessages.
 */
(function () {
  'use strict';

  const $ = (id) => document.getElementById(id);
  const state = { games: [], recentIds: [], overlayOpen: false };

  // --- Transport ---

  function send(message) {
    const webview = window.chrome && window.chrome.webview;
    if (webview && typeof webview.postMessage === 'function') webview.postMessage(message);
  }

  function receive(message) {
    if (typeof message === 'string') {
      try { message = JSON.parse(message); } catch (e) { return; }
    }
    const handler = message && handlers[message.type];
    if (handler) handler(message);
  }

  // --- Small DOM helpers (text only, never innerHTML, since values come from the network) ---

  function el(tag, props, children) {
    const node = document.createElement(tag);
    Object.assign(node, props || {});
    (children || []).forEach((child) => node.append(child));
    return node;
  }

  function text(id, value) {
    $(id).textContent = value === null || value === undefined || value === '' ? '—' : String(value);
  }

  // A link that asks the shell to open its address in the browser instead of navigating the page.
  function link(url) {
    const a = el('a', { textContent: url });
    a.dataset.url = url;
    return a;
  }

  // Banner texts may name a download page; make such addresses clickable through openUrl.
  function linkify(node, message) {
    node.replaceChildren();
    message.split(/(https?:\/\/[^\s]+[^\s.,;)])/).forEach((part, i) => {
      node.append(i % 2 === 1 ? link(part) : part);
    });
  }

  // --- Pairing ---

  function showPairing(m) {
    text('token', m.token);
    text('endpoint', m.hostEndpoint);
    // No QR means the host found no LAN address to advertise.
    $('qr').hidden = !m.qrPngBase64;
    $('no-qr').hidden = !!m.qrPngBase64;
    if (m.qrPngBase64) $('qr').src = 'data:image/png;base64,' + m.qrPngBase64;
    else $('qr').removeAttribute('src');
  }

  // --- Players ---

  function showPlayers(rows) {
    $('players').replaceChildren(...(rows || []).map((p) => {
      const free = p.state === 'free';
      const battery = p.batteryPercent === null || p.batteryPercent === undefined
        ? '—' : p.batteryPercent + '%' + (p.charging ? ' ⚡' : '');
      const kick = free ? '' : el('button', { className: 'ghost', textContent: 'Kick',
        onclick: () => send({ type: 'disconnectPlayer', slot: p.slot }) });
      return el('tr', {}, [
        el('td', { textContent: 'P' + (p.slot + 1) }),
        el('td', { className: 'state-' + p.state, textContent: p.state }),
        el('td', { textContent: free || !p.device ? '—' : p.device }),
        el('td', { textContent: free || p.latencyMs == null ? '—' : Math.round(p.latencyMs) + ' ms' }),
        el('td', { textContent: free ? '—' : battery }),
        el('td', { textContent: free ? '—' : String(p.signalLevel) }),
        el('td', {}, [kick]),
      ]);
    }));
  }

  // --- Listener / setup banner ---

  function showListenerStatus(m) {
    $('banner').hidden = !m.diagnosis;
    if (!m.diagnosis) return;
    linkify($('banner-text'), m.diagnosis);
    const fix = $('banner-fix');
    fix.hidden = !(m.fixable && (m.fixFeature === 'firewall' || m.fixFeature === 'driver'));
    fix.textContent = m.fixFeature === 'driver' ? 'Install driver' : 'Fix firewall';
    fix.onclick = () => send({ type: m.fixFeature === 'driver' ? 'installDriver' : 'fixFirewall' });
  }

  function showListenerStats(m) {
    text('diag-datagrams', m.datagrams);
    text('diag-port', m.port);
    text('diag-source', m.lastSource);
    text('diag-at', m.lastAtUtc);
    text('diag-local', m.localAddresses);
    text('diag-phones', m.phonesHearingUs);
  }

  // --- Games ---

  function play(game) {
    send({ type: 'gameLaunched', id: game.id });
    if (game.playUrl) {
      $('overlay-frame').src = game.playUrl;
      $('overlay').hidden = false;
      state.overlayOpen = true;
      send({ type: 'gameOverlayOpened', id: game.id });
    } else {
      // Not playable in the page: the shell opens the store or download page in the browser.
      send({ type: 'openUrl', url: game.ctaUrl });
    }
  }

  function closeOverlay() {
    if (!state.overlayOpen) return;
    state.overlayOpen = false;
    $('overlay').hidden = true;
    $('overlay-frame').src = 'about:blank'; // stops the game's audio and loop
    send({ type: 'gameOverlayClosed' });
  }

  function card(game) {
    return el('article', { className: 'card' }, [
      el('img', { src: game.artUrl, alt: '', loading: 'lazy' }),
      el('div', {}, [
        el('h3', { textContent: game.title }),
        el('span', { className: 'dim', textContent: game.genre || '' }),
        el('p', { textContent: game.desc || '' }),
        el('button', { textContent: game.ctaLabel || (game.playUrl ? 'Play' : 'Get'),
          onclick: () => play(game) }),
      ]),
    ]);
  }

  function showGames() {
    const list = $('games');
    if (state.games.length === 0) list.replaceChildren(el('span', { className: 'dim', textContent: 'No games available right now.' }));
    else list.replaceChildren(...state.games.map(card));
    // Recent ids are looked up in the catalog; ids it does not hold are left out.
    const recent = state.recentIds.map((id) => state.games.find((g) => g.id === id)).filter(Boolean);
    $('recent').replaceChildren(...recent.map(card));
    $('recent-section').hidden = recent.length === 0;
  }

  // --- Updates and settings ---

  function showUpdateStatus(m) {
    const v = m.version ? 'v' + m.version : 'a new version';
    const messages = {
      available: 'Update ' + v + ' available',
      ready: v + ' downloaded — restart to finish',
      applied: 'Updated to ' + v,
    };
    $('update-status').textContent = messages[m.state] || '';
  }

  function showMassiveState(m) {
    $('massive-row').hidden = !m.supported;
    $('massive').checked = !!m.enabled;
    text('massive-sdk', m.sdkVersion);
    $('notice').hidden = !(m.supported && m.needsNotice);
  }

  // --- Incoming messages, by type ---

  const handlers = {
    init(m) {
      text('version', m.version ? 'v' + m.version : '');
      showPairing(m);
      showPlayers(m.players);
      // The controller resets keyboard mode on every ready, so the page starts with it off.
      $('keyboard-mode').checked = false;
    },
    players: (m) => showPlayers(m.players),
    pairing: showPairing,
    updateSettings: (m) => { $('auto-update').checked = !!m.autoUpdate; },
    massiveState: showMassiveState,
    updateStatus: showUpdateStatus,
    listenerStatus: showListenerStatus,
    listenerStats: showListenerStats,
    recentGames(m) { state.recentIds = m.ids || []; showGames(); },
    games(m) { state.games = m.games || []; showGames(); },
  };

  // --- Controls ---

  $('copy-token').onclick = () => send({ type: 'copyToken' });
  $('disconnect-all').onclick = () => send({ type: 'disconnect' });
  $('overlay-close').onclick = closeOverlay;
  $('auto-update').onchange = (e) => send({ type: 'setAutoUpdate', enabled: e.target.checked });
  $('keyboard-mode').onchange = (e) => send({ type: 'setKeyboardMode', enabled: e.target.checked });
  $('massive').onchange = (e) => send({ type: 'setMassive', enabled: e.target.checked });
  $('notice-keep').onclick = () => { $('notice').hidden = true; send({ type: 'massiveNoticeAck', keep: true }); };
  $('notice-off').onclick = () => { $('notice').hidden = true; send({ type: 'massiveNoticeAck', keep: false }); };

  // Every link goes through the shell's browser; the page itself never navigates away.
  document.addEventListener('click', (e) => {
    const a = e.target.closest && e.target.closest('a');
    if (!a) return;
    e.preventDefault();
    if (a.dataset.url) send({ type: 'openUrl', url: a.dataset.url });
  });

  // --- Wiring ---

  window.__raltevikDispatch = receive;
  const webview = window.chrome && window.chrome.webview;
  if (webview && typeof webview.addEventListener === 'function') {
    webview.addEventListener('message', (e) => receive(e.data));
  }
  // The script runs at the end of <body>, so every element above exists by now.
  send({ type: 'ready' });
})();
