// The client's whole UI. It talks to the window only through window.chrome.webview: WebHost
// posts texts, state, chat, convoys, contracts and economy; the page posts commands back.
"use strict";
const host = window.chrome.webview;
const $ = id => document.getElementById(id);
let texts = {}, state = null, chat = null, convoys = null, contracts = null, economy = null;
let tab = "global", mapUrl = null;
// The refusal counts last drawn, the form values last drawn, and each notice line's key and detail.
const errorsSeen = {}, drawn = {}, notices = {};

const t = (key, fallback) => texts[key] ?? fallback ?? key;
const send = (name, fields) => host.postMessage({ type: "command", name, ...fields });
const esc = s => String(s ?? "").replace(/[&<>"']/g, c => "&#" + c.charCodeAt(0) + ";");
const when = iso => iso ? new Date(iso).toLocaleString(texts.lang) : "";

// A notice line keeps its key, so a language switch draws it again in the new language.
function notice(id, key = null, detail = "") {
  notices[id] = [key, detail];
  $(id).textContent = key ? t(key) + detail : "";
}

// A book's refusal is drawn only when it counts a new one, so a line the driver has since cleared stays clear.
function refusal(id, book) {
  if (!book || book.errors === errorsSeen[id]) return;
  errorsSeen[id] = book.errors;
  notice(id, book.error ? "client.ui.error" : null, " " + book.error);
}

host.addEventListener("message", e => {
  const m = e.data;
  switch (m.type) {
    case "texts":
      texts = { ...m.strings, lang: m.lang };
      document.documentElement.lang = m.lang;
      label();
      for (const [id, [key, detail]] of Object.entries(notices)) notice(id, key, detail);
      break;
    case "state": state = m.state; break;
    case "chat": chat = m.chat; break;
    case "convoys": convoys = m.convoys; break;
    case "contracts": contracts = m.contracts; break;
    case "economy": economy = m.economy; break;
    case "chatNotSent": notice("chatError", "client.ui.notSent"); return;
    case "convoyNotSent": notice("convoyError", "client.ui.notSent"); return;
    case "contractNotSent": notice("contractError", "client.ui.notSent"); return;
  }
  draw();
});

function label() {
  for (const el of document.querySelectorAll("[data-t]")) {
    // The caption buttons keep their symbols and get the words as a tooltip.
    if (el.hasAttribute("data-title")) el.title = t(el.dataset.t);
    else el.textContent = t(el.dataset.t);
  }
}

function list(id, items, row) { $(id).innerHTML = (items ?? []).map(row).join(""); }

function draw() {
  if (!state) return;
  const s = state;
  $("version").textContent = s.version;
  $("login").hidden = s.loggedIn;
  $("dash").hidden = !s.loggedIn;
  $("maximize").dataset.t = s.maximized ? "client.ui.restore" : "client.ui.maximize";
  $("maximize").title = t($("maximize").dataset.t);
  $("maximize").textContent = s.maximized ? "\u29C9" : "\u25A1";
  s.loggedIn ? drawDash(s) : drawLogin(s);
  list("language", s.languages, l => `<option value="${esc(l.code)}"${l.code === s.language ? " selected" : ""}>${esc(l.name)}</option>`);
}

function drawLogin(s) {
  // A field keeps what the driver typed until the state's own value changes; one being typed in keeps it anyway.
  for (const [id, value] of [["server", s.serverUrl], ["driver", s.driverName]])
    if (drawn[id] !== value && document.activeElement !== $(id)) $(id).value = drawn[id] = value;
  for (const el of $("login").querySelectorAll("input, button:not([data-cmd=cancelBrowserLogin])")) el.disabled = s.busy || s.waiting;
  $("signin").hidden = s.needsCode;
  $("codeForm").hidden = !s.needsCode;
  $("loginError").textContent = s.loginError;
  $("websiteLogin").hidden = !s.hasWebsite || s.needsCode;
  $("discord").hidden = !s.hasDiscord;
  $("waiting").hidden = !s.waiting;
}

function drawDash(s) {
  const u = s.update;
  $("update").hidden = ["none", "disabled"].includes(u.state);
  $("updateText").textContent = t("client.ui.update." + u.state) + (u.version ? " " + u.version : "")
    + (u.state === "downloading" ? ` (${u.percent} %)` : "") + (u.required ? " · " + t("client.ui.update.required") : "")
    + (u.error ? " · " + u.error : "") + (u.notes ? " · " + u.notes : "");
  $("applyUpdate").hidden = !["ready", "waiting"].includes(u.state);

  $("accountName").textContent = s.accountName;
  $("serverName").textContent = s.serverName;
  const h = s.health;
  list("health", ["server", "drivers", "game", "plugin", "session"], k =>
    `<tr class="${esc(h[k].tone ?? "idle")}"><th>${esc(t("client.ui.health." + k))}</th><td>${esc(h[k].text)}</td></tr>`);
  $("installPlugin").textContent = s.plugin.text;
  $("installPlugin").disabled = !s.plugin.canInstall || s.busy;
  $("gameFolder").textContent = s.gameFolder;
  $("joinNow").disabled = !s.canJoinNow;
  $("reconnect").hidden = !s.canReconnect;
  $("autoJoin").checked = s.autoJoin;
  list("servers", s.servers, o => `<option value="${esc(o.key)}"${o.key === s.selectedServer ? " selected" : ""}>${esc(o.text)}</option>`);
  list("serverCards", s.serverCards, c => `<div class="card${c.chosen ? " chosen" : ""}${c.online ? "" : " off"}">
    <b>${esc(c.name)}</b> ${esc(c.region)}<br>${c.online ? `${c.players}/${c.maxPlayers}${c.full ? " · " + esc(t("client.ui.full")) : ""}
    · ${c.ping === -1 ? "…" : c.ping === null ? "–" : c.ping + " ms"}` : esc(t("client.ui.offline"))}</div>`);
  list("news", s.news, n => `<li><small>${esc(n.date)}</small> <b>${n.url ? `<a href="#" data-url="${esc(n.url)}">${esc(n.title)}</a>` : esc(n.title)}</b><br>${esc(n.text)}</li>`);
  list("log", s.log, l => `<li>${esc(l)}</li>`);
  const a = s.account;
  $("account").innerHTML = a ? [["client.ui.email", a.email], ["client.ui.steam", a.steam], ["client.ui.discord", a.discord], ["client.ui.created", when(a.createdAt)]]
    .map(([k, v]) => `${esc(t(k))}: ${esc(v ?? "–")}`).join("<br>")
    + (s.steamStatus ? `<br><span class="${s.steamStatus === "ok" ? "good" : s.requireSteam ? "bad" : "warn"}">${esc(t("client.ui.steamStatus." + s.steamStatus))}</span>` : "") : "";
  $("liveMap").disabled = !s.liveMapUrl;
  // The frame loads again only for a new address, so a push doesn't reset the map.
  $("mapPanel").hidden = !s.liveMapUrl;
  if (s.liveMapUrl && s.liveMapUrl !== mapUrl) $("map").src = mapUrl = s.liveMapUrl;
  $("support").hidden = !s.supportUrl;
  drawChat();
  drawConvoys();
}

function drawChat() {
  const c = chat;
  if (!c) { $("messages").innerHTML = `<li>${esc(t("client.ui.loading"))}</li>`; $("chatForm").hidden = true; return; }
  if (!c.vtc) tab = "global";
  $("vtcTab").hidden = !c.vtc;
  $("vtcTab").textContent = c.vtc ? `${t("client.ui.chat.vtc")} [${c.vtc.tag}]` : "";
  for (const b of document.querySelectorAll("[data-tab]")) b.classList.toggle("on", b.dataset.tab === tab);
  list("messages", tab === "vtc" ? c.vtcMessages : c.global, m => `<li><small>${esc(when(m.at))}</small>
    ${m.vtc ? `<i style="color:${esc(m.vtc.color ?? "inherit")}">[${esc(m.vtc.tag)}]</i>` : ""} <b>${esc(m.name)}</b> ${esc(m.text)}</li>`);
  $("messages").scrollTop = $("messages").scrollHeight;
  $("muted").hidden = !c.muted;
  $("muted").textContent = c.muted ? t("client.ui.chat.muted") + " " + c.muted.reason : "";
  $("chatForm").hidden = !!c.muted;
  $("chatText").maxLength = c.maxLength;
  refusal("chatError", c);
}

function drawConvoys() {
  const rows = (items, kind, row) => items === null ? `<li>${esc(t("client.ui.loading"))}</li>`
    : items.length === 0 ? `<li>${esc(t("client.ui.none"))}</li>`
    : items.map(i => `<li${i.mine ? ' class="mine"' : ""}>${row(i)} <button data-${kind}="${esc(i.id)}" data-join="${!i.mine}">${esc(t(i.mine ? "client.ui.leave" : "client.ui.join"))}</button></li>`).join("");
  $("convoys").innerHTML = rows(convoys ? convoys.items : null, "convoy", c => `<b>${esc(c.title)}</b> ${esc(c.start)} → ${esc(c.destination)}
    <small>${esc(when(c.startsAt))} · ${esc(c.members.map(m => m.name).join(", "))}</small>`);
  refusal("convoyError", convoys);
  $("contracts").innerHTML = rows(contracts ? contracts.items : null, "contract", k => `<b>${esc(k.title)}</b>
    ${k.from ? `${esc(k.from)} → ${esc(k.to)}` : ""} ${k.reward != null ? `<small>${esc(k.reward)}</small>` : ""}`);
  refusal("contractError", contracts);
  $("balance").textContent = economy ? `${t("client.ui.balance")}: ${economy.balance.toLocaleString(texts.lang)}` : t("client.ui.loading");
  list("ledger", economy?.entries, e => `<li class="${e.amount < 0 ? "bad" : "good"}"><small>${esc(when(e.at))}</small> ${esc(e.kind)} ${e.amount.toLocaleString(texts.lang)}</li>`);
}

// ── Controls ──
document.addEventListener("click", e => {
  const el = e.target.closest("button, a");
  if (!el) return;
  const d = el.dataset;
  if (d.cmd) send(d.cmd);
  else if (d.login) send("browserLogin", { provider: d.provider ?? null, view: d.login });
  else if (d.tab) { tab = d.tab; draw(); }
  else if (d.url) { e.preventDefault(); send("openUrl", { url: d.url }); }
  else if (d.convoy) { notice("convoyError"); send(d.join === "true" ? "convoyJoin" : "convoyLeave", { id: d.convoy }); }
  else if (d.contract) { notice("contractError"); send(d.join === "true" ? "contractJoin" : "contractLeave", { id: d.contract }); }
  else if (el.id === "support") send("openUrl", { url: state.supportUrl });
  else if (el.id === "setServer") send("setServerUrl", { url: $("server").value });
});
$("titlebar").addEventListener("mousedown", e => { if (e.button === 0 && !e.target.closest("button")) send("dragWindow"); });
$("signin").addEventListener("submit", e => {
  e.preventDefault();
  send("submit", { server: $("server").value, driver: $("driver").value, password: $("password").value });
  $("password").value = "";
});
$("codeForm").addEventListener("submit", e => { e.preventDefault(); send("submitCode", { code: $("code").value }); $("code").value = ""; });
$("chatForm").addEventListener("submit", e => {
  e.preventDefault();
  const text = $("chatText").value.trim();
  if (text) send("chatSend", { channel: tab, text });
  $("chatText").value = "";
  notice("chatError");
});
$("autoJoin").addEventListener("change", e => send("setAutoJoin", { value: e.target.checked }));
$("servers").addEventListener("change", e => send("setServer", { key: e.target.value }));
$("language").addEventListener("change", e => send("setLanguage", { code: e.target.value }));

send("ready");
