/*
 * Hosts a WebView2-based desktop window and a page script meant to be injected into the pages it
 * shows. The constructor loads the saved configuration, restores the last active profile and its
 * site, and sets up the window chrome. It then builds the layout and creates periodic timers,
 * which only start once the form is first shown and are all stopped again when it closes. The
 * script string watches pointer, context-menu, drag and drop events. It reports to the host
 * through chrome.webview.postMessage as JSON objects carrying an action field, and it routes
 * dropped files and images into the page's file inputs. The fields below hold the UI controls,
 * WebView2 instances and environments keyed by string, and drag-and-drop bookkeeping keyed by
 * token or by CoreWebView2, all shared across the form's methods.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DordaNo
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Win32 import that releases the mouse capture held by a window of the calling thread; it
        /// returns false when the call fails.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        /// <summary>
        /// Win32 import that reports a key's state at the moment of the call rather than from the
        /// message queue; in the returned short, the sign bit set (a negative value) means the key
        /// is down now.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        /// <summary>
        /// Virtual-key code of the left mouse button, passed to GetAsyncKeyState to ask whether the
        /// left button is currently held.
        /// </summary>
        private const int VK_LBUTTON = 0x01;
        /// <summary>
        /// Win32 import that synthesizes mouse input; dwFlags selects which events (button down,
        /// up, move and so on) are generated, and dx, dy, dwData carry their coordinates and data.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, int dwExtraInfo);
        /// <summary>
        /// Runs once per page, guarded by window.__jarvisAvatarBridgeInstalled, so re-injecting it
        /// never stacks listeners. Pointer, contextmenu and dragstart hooks use the capture phase,
        /// so they see events before the page's own handlers. A video drag starts after more than
        /// 12 px of movement on either axis and is throttled to one every 550 ms. An overlay image
        /// drag starts at a squared distance of 100, for example dx 6 and dy 8. Dropped files
        /// either fill the nearest matching file input and fire input and change, or wait 500 ms in
        /// __jarvisPendingDropFiles for the patched input click.
        /// </summary>
        private const string BlobBridgeScript = @"(function(){
  if (window.__jarvisAvatarBridgeInstalled) return;
  window.__jarvisAvatarBridgeInstalled = true;
  window.addEventListener('message', function(ev) {
    try {
      var d = ev && ev.data;
      if (!d || typeof d !== 'object') return;
      if (d.type === '__jarvisBridgeGetTemplateJson' && window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ action: 'jarvis_get_template_json', reqId: String(d.reqId || '') }));
      }
    } catch (eT) {}
  });
  function imgToDataUrl(img) {
    try {
      if (!img || !img.complete || !img.naturalWidth) return '';
      var c = document.createElement('canvas');
      c.width = img.naturalWidth;
      c.height = img.naturalHeight;
      c.getContext('2d').drawImage(img, 0, 0);
      return c.toDataURL('image/png');
    } catch (e) { return ''; }
  }
  function findImg(t) {
    if (!t) return null;
    if (t.tagName === 'IMG') return t;
    if (t.closest) {
      var im = t.closest('img');
      if (im) return im;
    }
    return null;
  }
  function extractVideoSrc(vid) {
    if (!vid) return '';
    if (vid.currentSrc) return vid.currentSrc;
    if (vid.src) return vid.src;
    if (vid.querySelector) {
      var s = vid.querySelector('source');
      if (s && s.src) return s.src;
    }
    return vid.getAttribute ? (vid.getAttribute('data-src') || vid.getAttribute('data-video-src') || '') : '';
  }
  function extractVideoTitle(vid, target) {
    if (vid && vid.getAttribute) {
      var al = (vid.getAttribute('aria-label') || vid.getAttribute('title') || '').trim();
      if (al && al.length >= 2) return al;
    }
    var cur = (vid && vid.parentElement) ? vid.parentElement : target;
    for (var i = 0; cur && i < 5 && cur !== document.body; i++) {
      var raw = (cur.innerText || '').trim();
      if (raw) {
        var lines = raw.split(/\r?\n/);
        for (var j = 0; j < lines.length; j++) {
          var ln = lines[j].trim();
          if (ln.length >= 3 && ln.length <= 90 && !/^\d+:\d+$/.test(ln)) return ln;
        }
      }
      cur = cur.parentElement;
    }
    return 'flow_video';
  }
  function findVideoInfoFromTarget(t) {
    if (!t) return null;
    var hrefLower = (window.location.href || '').toLowerCase();
    if (hrefLower.indexOf('gabungkan_video.html') >= 0 || hrefLower.indexOf('right-drawer.html') >= 0) return null;
    if (t.tagName === 'VIDEO') {
      var s0 = extractVideoSrc(t);
      return s0 ? { vid: t, src: s0, title: extractVideoTitle(t, t) } : null;
    }
    var cur = t;
    for (var d = 0; cur && d < 6 && cur !== document.body && cur !== document.documentElement; d++) {
      if (cur.tagName === 'VIDEO') {
        var sv = extractVideoSrc(cur);
        return sv ? { vid: cur, src: sv, title: extractVideoTitle(cur, t) } : null;
      }
      if (cur.querySelectorAll) {
        var vids = cur.querySelectorAll('video');
        if (vids.length === 1) {
          var s1 = extractVideoSrc(vids[0]);
          if (s1) return { vid: vids[0], src: s1, title: extractVideoTitle(vids[0], t) };
        }
        if (vids.length > 1) break;
      }
      if (cur.tagName === 'A' && cur.href && /\.(mp4|webm|mov|m4v)(\?|$)/i.test(cur.href)) {
        return { vid: null, src: cur.href, title: extractVideoTitle(null, cur) };
      }
      cur = cur.parentElement;
    }
    return null;
  }
  var pendingVidDrag = null;
  var lastVidDragTs = 0;
  function triggerWebVideoDrag(vInfo) {
    if (!vInfo || !vInfo.src) return false;
    if (Date.now() - lastVidDragTs < 550) return false;
    lastVidDragTs = Date.now();
    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage(JSON.stringify({
        action: 'jarvis_start_web_video_drag',
        url: vInfo.src,
        title: vInfo.title || 'flow_video',
        pageUrl: window.location.href || ''
      }));
      return true;
    }
    return false;
  }
  document.addEventListener('pointerdown', function(e) {
    if (e.button !== 0) return;
    var t = e.target;
    if (!t || (t.closest && t.closest('input, textarea, select, [contenteditable=""true""], button'))) return;
    var vInfo = findVideoInfoFromTarget(t);
    if (!vInfo || !vInfo.src) return;
    if (vInfo.vid) {
      var vr = vInfo.vid.getBoundingClientRect();
      if (vr && vr.height > 80 && e.clientY > vr.bottom - 44) return;
    }
    pendingVidDrag = { info: vInfo, sx: e.clientX, sy: e.clientY };
  }, true);
  document.addEventListener('pointermove', function(e) {
    if (!pendingVidDrag) return;
    if ((e.buttons & 1) === 0) { pendingVidDrag = null; return; }
    if (Math.abs(e.clientX - pendingVidDrag.sx) > 12 || Math.abs(e.clientY - pendingVidDrag.sy) > 12) {
      var curDrag = pendingVidDrag;
      pendingVidDrag = null;
      try { if (e.target && e.target.releasePointerCapture && e.pointerId !== undefined) e.target.releasePointerCapture(e.pointerId); } catch (er) {}
      triggerWebVideoDrag(curDrag.info);
    }
  }, true);
  document.addEventListener('pointerup', function() { pendingVidDrag = null; }, true);
  document.addEventListener('pointercancel', function() { pendingVidDrag = null; }, true);
  document.addEventListener('contextmenu', function(e) {
    var vInfo = findVideoInfoFromTarget(e.target);
    if (window.chrome && window.chrome.webview) {
      window.chrome.webview.postMessage(JSON.stringify({
        action: 'jarvis_cache_ctx_video',
        url: vInfo ? (vInfo.src || '') : '',
        title: vInfo ? (vInfo.title || '') : '',
        pageUrl: window.location.href || ''
      }));
    }
    var img = findImg(e.target);
    if (img && img.src && img.src.indexOf('blob:') === 0) {
      var d = imgToDataUrl(img);
      if (d && window.chrome && window.chrome.webview) {
        window.chrome.webview.postMessage(JSON.stringify({ action: 'jarvis_cache_blob_img', src: img.src, dataUrl: d }));
      }
    }
  }, true);
  function isInternalModulePage() {
    var h = (window.location.href || '').toLowerCase();
    return h.indexOf('affiliate_') >= 0 || h.indexOf('animasi_') >= 0 || h.indexOf('right-drawer') >= 0 || h.indexOf('gabungkan_video') >= 0;
  }
  function findImgWithOverlayFallback(target, x, y) {
    var img = findImg(target);
    if (img) return img;
    try {
      if (typeof x === 'number' && typeof y === 'number' && document.elementsFromPoint) {
        var els = document.elementsFromPoint(x, y);
        for (var i = 0; i < els.length; i++) {
          if (els[i] && els[i].tagName === 'IMG' && (els[i].currentSrc || els[i].src)) return els[i];
        }
      }
    } catch (err) {}
    return null;
  }
  function makeExternalImgDraggable(el, x, y) {
    if (isInternalModulePage()) return null;
    try {
      var img = findImg(el) || (typeof x === 'number' ? findImgWithOverlayFallback(el, x, y) : null);
      if (img) {
        var w = img.naturalWidth || img.clientWidth || 0;
        var h = img.naturalHeight || img.clientHeight || 0;
        if (w >= 48 && h >= 48) {
          img.draggable = true;
          try {
            img.style.setProperty('-webkit-user-drag', 'element', 'important');
            img.style.setProperty('user-drag', 'element', 'important');
          } catch (e1) {
            try { img.style.webkitUserDrag = 'element'; } catch (e2) {}
          }
          return img;
        }
      }
    } catch (err) {}
    return null;
  }
  var pendingOverlayImg = null;
  document.addEventListener('mouseover', function(e) {
    makeExternalImgDraggable(e.target);
  }, true);
  document.addEventListener('pointerdown', function(e) {
    pendingOverlayImg = null;
    if (e.button !== 0 || isInternalModulePage()) return;
    var directImg = findImg(e.target);
    if (directImg) {
      makeExternalImgDraggable(directImg);
      return;
    }
    if (findVideoInfoFromTarget(e.target)) return;
    var tg = e.target;
    if (tg && tg.closest && tg.closest('a,button,input,textarea,select,[role=""button""],[role=""slider""],video,label')) return;
    if (tg && ((tg.innerText || '').trim().length > 2)) return;
    var ovImg = makeExternalImgDraggable(tg, e.clientX, e.clientY);
    if (ovImg) {
      var ow = ovImg.naturalWidth || ovImg.clientWidth || 0;
      var oh = ovImg.naturalHeight || ovImg.clientHeight || 0;
      var oUrl = ovImg.currentSrc || ovImg.src || '';
      if (ow >= 100 && oh >= 100 && oUrl) {
        pendingOverlayImg = { url: oUrl, pageUrl: window.location.href || '', x: e.clientX, y: e.clientY };
      }
    }
  }, true);
  document.addEventListener('pointermove', function(e) {
    if (!pendingOverlayImg) return;
    if ((e.buttons & 1) === 0) { pendingOverlayImg = null; return; }
    var dx = e.clientX - pendingOverlayImg.x;
    var dy = e.clientY - pendingOverlayImg.y;
    if ((dx * dx + dy * dy) >= 100) {
      var ov = pendingOverlayImg;
      pendingOverlayImg = null;
      try { var sel = window.getSelection(); if (sel) sel.removeAllRanges(); } catch (err) {}
      if (window.chrome && window.chrome.webview) {
        try {
          window.chrome.webview.postMessage(JSON.stringify({
            action: 'jarvis_start_web_img_url_drag',
            url: ov.url,
            pageUrl: ov.pageUrl
          }));
        } catch (err2) {}
      }
    }
  }, true);
  document.addEventListener('pointerup', function() { pendingOverlayImg = null; }, true);
  document.addEventListener('pointercancel', function() { pendingOverlayImg = null; }, true);

  document.addEventListener('dragstart', function(e) {
    pendingOverlayImg = null;
    var vInfo = findVideoInfoFromTarget(e.target);
    if (vInfo && vInfo.src) {
      pendingVidDrag = null;
      e.preventDefault();
      if (e.stopImmediatePropagation) e.stopImmediatePropagation();
      triggerWebVideoDrag(vInfo);
      return;
    }
    var img = findImg(e.target);
    if (!img && e.target && e.target.querySelector) {
      try { img = e.target.querySelector('img[src]'); } catch (eQ) {}
    }
    if (!img || !(img.currentSrc || img.src)) return;
    var resolvedSrc = img.currentSrc || img.src || '';
    var isBlob = resolvedSrc.indexOf('blob:') === 0;
    var isData = resolvedSrc.indexOf('data:image/') === 0;
    var isHttp = resolvedSrc.indexOf('http://') === 0 || resolvedSrc.indexOf('https://') === 0;
    if (isHttp && !isInternalModulePage()) {
      if (window.chrome && window.chrome.webview) {
        try {
          window.chrome.webview.postMessage(JSON.stringify({
            action: 'jarvis_cache_ctx_img',
            url: resolvedSrc,
            pageUrl: window.location.href || ''
          }));
        } catch (err3) {}
      }
      return;
    }
    if (!isBlob && !isData) return;

    var href = (window.location.href || '').toLowerCase();
    var isJarvisCanvas = href.indexOf('usercontent.goog') >= 0 || href.indexOf('gemini.google') >= 0;
    if (isJarvisCanvas && ((img.naturalWidth || 0) >= 120 || (img.naturalHeight || 0) >= 120)) {
      var dCanvas = isData ? resolvedSrc : imgToDataUrl(img);
      if (dCanvas && window.chrome && window.chrome.webview) {
        e.preventDefault();
        if (e.stopImmediatePropagation) e.stopImmediatePropagation();
        window.chrome.webview.postMessage(JSON.stringify({
          action: 'jarvis_start_web_img_drag',
          dataUrl: dCanvas,
          name: img.alt || 'jarvis_image'
        }));
        return;
      }
    }

    if (isBlob) {
      var d = imgToDataUrl(img);
      if (d) {
        try { if (e.dataTransfer) e.dataTransfer.setData('text/plain', d); } catch (err) {}
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.postMessage(JSON.stringify({ action: 'jarvis_cache_blob_img', src: resolvedSrc, dataUrl: d }));
        }
      }
    }
  }, true);

  // Smart Drop Bridge: enables dropping MY AVATAR files into upload zones that only have <input type='file'> or dynamic click uploaders
  var origInputClick = HTMLInputElement.prototype.click;
  if (!HTMLInputElement.prototype.__jarvisHooked) {
    HTMLInputElement.prototype.__jarvisHooked = true;
    HTMLInputElement.prototype.click = function() {
      if (this.type === 'file' && window.__jarvisPendingDropFiles && window.__jarvisPendingDropFiles.length > 0) {
        var pending = window.__jarvisPendingDropFiles;
        window.__jarvisPendingDropFiles = null;
        try {
          var dtH = new DataTransfer();
          var maxH = this.multiple ? pending.length : 1;
          for (var i = 0; i < maxH; i++) dtH.items.add(pending[i]);
          try { this.value = ''; } catch (e0) {}
          this.files = dtH.files;
          this.dispatchEvent(new Event('input', { bubbles: true }));
          this.dispatchEvent(new Event('change', { bubbles: true }));
          return;
        } catch (err) {}
      }
      return origInputClick.apply(this, arguments);
    };
  }

  function hasTransferFiles(e) {
    var types = e.dataTransfer && e.dataTransfer.types ? e.dataTransfer.types : [];
    for (var i = 0; i < types.length; i++) {
      if (types[i] === 'Files') return true;
    }
    return false;
  }

  function filesHaveJson(files) {
    if (!files) return false;
    for (var i = 0; i < files.length; i++) {
      var n = (files[i].name || '').toLowerCase();
      var t = (files[i].type || '').toLowerCase();
      if (n.endsWith('.json') || t.indexOf('json') >= 0) return true;
    }
    return false;
  }

  function isMatchingFileInput(inp, wantJson) {
    if (!inp || inp.tagName !== 'INPUT' || inp.type !== 'file') return false;
    var acc = (inp.getAttribute('accept') || '').toLowerCase();
    if (wantJson) {
      return acc.indexOf('json') >= 0 || acc === '' || acc.indexOf('*') >= 0;
    }
    if (acc && acc.indexOf('image') < 0 && acc.indexOf('*') < 0) return false;
    return true;
  }

  function isAncestorHidden(el) {
    var p = el ? el.parentElement : null;
    while (p && p !== document.body && p !== document.documentElement) {
      try {
        var st = window.getComputedStyle(p);
        if (st && (st.display === 'none' || st.visibility === 'hidden')) return true;
      } catch (err) {}
      p = p.parentElement;
    }
    return false;
  }
  function getInputDropRect(inp) {
    var left = 1e9, top = 1e9, right = -1e9, bottom = -1e9, valid = false;
    function includeRect(r) {
      if (r && r.width > 1 && r.height > 1) {
        if (r.left < left) left = r.left;
        if (r.top < top) top = r.top;
        if (r.right > right) right = r.right;
        if (r.bottom > bottom) bottom = r.bottom;
        valid = true;
      }
    }
    try {
      includeRect(inp.getBoundingClientRect ? inp.getBoundingClientRect() : null);
      var sib = inp.nextElementSibling;
      if (sib && sib.getBoundingClientRect) {
        var sid = ((sib.id || '') + ' ' + (sib.className || '')).toLowerCase();
        if (sid.indexOf('preview') >= 0 || sid.indexOf('drop') >= 0 || sid.indexOf('upload') >= 0) {
          includeRect(sib.getBoundingClientRect());
        }
      }
      var p = inp.parentElement;
      if (p && p.querySelectorAll && p.querySelectorAll('input[type=""file""]').length === 1 && p.getBoundingClientRect) {
        var pr = p.getBoundingClientRect();
        if (pr && pr.height > 1 && pr.height <= 560) includeRect(pr);
      }
    } catch (err) {}
    return valid ? { left: left, top: top, right: right, bottom: bottom } : null;
  }
  function pointToRectDistSq(cx, cy, r) {
    if (!r) return 1e12;
    var dx = cx < r.left ? r.left - cx : (cx > r.right ? cx - r.right : 0);
    var dy = cy < r.top ? r.top - cy : (cy > r.bottom ? cy - r.bottom : 0);
    return dx * dx + dy * dy;
  }
  function findNearestFileInput(target, cx, cy, wantJson) {
    var cur = target;
    for (var depth = 0; cur && depth < 7 && cur !== document.documentElement; depth++) {
      if (isMatchingFileInput(cur, wantJson)) return cur;
      if (cur.querySelectorAll) {
        var list = cur.querySelectorAll('input[type=""file""]');
        var matches = [];
        for (var k = 0; k < list.length; k++) {
          if (isMatchingFileInput(list[k], wantJson) && !isAncestorHidden(list[k])) {
            matches.push(list[k]);
          }
        }
        if (matches.length === 1) return matches[0];
        if (matches.length > 1) {
          var bestLocal = null;
          var bestLocalDist = 1e12;
          for (var m = 0; m < matches.length; m++) {
            var mr = getInputDropRect(matches[m]);
            var md = pointToRectDistSq(cx, cy, mr);
            if (md < bestLocalDist) {
              bestLocalDist = md;
              bestLocal = matches[m];
            }
          }
          if (bestLocal) return bestLocal;
        }
      }
      cur = cur.parentElement;
    }
    var all = document.querySelectorAll('input[type=""file""]');
    var candidates = [];
    for (var a = 0; a < all.length; a++) {
      if (isMatchingFileInput(all[a], wantJson)) candidates.push(all[a]);
    }
    if (candidates.length === 0) return null;
    if (candidates.length === 1) return candidates[0];
    var best = null;
    var bestDist = 1e12;
    for (var j = 0; j < candidates.length; j++) {
      var box = (candidates[j].parentElement || candidates[j]).getBoundingClientRect();
      var dx = (box.left + box.width / 2) - cx;
      var dy = (box.top + box.height / 2) - cy;
      var dist = dx * dx + dy * dy;
      if (dist < bestDist) { bestDist = dist; best = candidates[j]; }
    }
    return best;
  }

  var lastHoverBox = null;
  var hoverTimer = null;
  function clearHoverBox() {
    if (hoverTimer) { clearTimeout(hoverTimer); hoverTimer = null; }
    if (lastHoverBox) {
      try { lastHoverBox.style.outline = ''; lastHoverBox.style.outlineOffset = ''; } catch (e) {}
      lastHoverBox = null;
    }
  }

  function isEditableInputTarget(tg) {
    if (!tg) return false;
    var tag = (tg.tagName || '').toUpperCase();
    if (tag === 'TEXTAREA' || tag === 'SELECT') return true;
    if (tag === 'INPUT' && ((tg.type || '').toLowerCase() !== 'file')) return true;
    if (tg.isContentEditable) return true;
    return false;
  }

  function hasPotentialWebImgTransfer(e) {
    try {
      var ts = e.dataTransfer && e.dataTransfer.types;
      if (!ts) return false;
      for (var i = 0; i < ts.length; i++) {
        var t = String(ts[i] || '').toLowerCase();
        if (t === 'text/html' || t === 'text/uri-list' || t === 'url' || t === 'text/plain' || t === 'text') return true;
      }
    } catch (err) {}
    return false;
  }

  function findUploadHoverBox(target) {
    var cur = target;
    if (isMatchingFileInput(cur, false)) return cur;
    for (var d = 0; cur && d < 5 && cur !== document.body && cur !== document.documentElement; d++) {
      var rect = cur.getBoundingClientRect ? cur.getBoundingClientRect() : null;
      if (rect && rect.height > 26 && rect.height <= 560 && rect.width <= 880) {
        var imgInputCount = 0;
        if (cur.querySelectorAll) {
          var inps = cur.querySelectorAll('input[type=""file""]');
          for (var i = 0; i < inps.length; i++) {
            if (isMatchingFileInput(inps[i], false) && !isAncestorHidden(inps[i])) imgInputCount++;
          }
        }
        var idCls = ((cur.id || '') + ' ' + (cur.className || '')).toLowerCase();
        var looksPreview = idCls.indexOf('preview') >= 0 || idCls.indexOf('drop') >= 0 || idCls.indexOf('upload') >= 0 || idCls.indexOf('photo-item') >= 0 || idCls.indexOf('avatar') >= 0;
        if (imgInputCount > 1 && !looksPreview) {
          cur = cur.parentElement;
          continue;
        }
        var hasImgInput = imgInputCount > 0;
        var txt = (cur.innerText || '').toLowerCase();
        var looksUpload = looksPreview || txt.indexOf('pratinjau') >= 0 || txt.indexOf('pendukung') >= 0 || txt.indexOf('sudut lokasi') >= 0 || txt.indexOf('foto produk') >= 0 || txt.indexOf('foto model') >= 0 || txt.indexOf('foto pakaian') >= 0 || txt.indexOf('foto lokasi') >= 0 || txt.indexOf('foto referensi') >= 0 || txt.indexOf('upload') >= 0 || txt.indexOf('tampak depan') >= 0 || txt.indexOf('drop') >= 0 || txt.indexOf('import project') >= 0 || txt.indexOf('pilih file') >= 0 || txt.indexOf('choose file') >= 0 || txt.indexOf('seret') >= 0 || txt.indexOf('tarik') >= 0;
        if (hasImgInput || looksUpload) return cur;
      }
      cur = cur.parentElement;
    }
    return null;
  }

  document.addEventListener('dragover', function(e) {
    if (e.defaultPrevented) return;
    var hasFiles = hasTransferFiles(e);
    if (!hasFiles) {
      if (isEditableInputTarget(e.target) || !hasPotentialWebImgTransfer(e)) return;
    }
    var box = findUploadHoverBox(e.target);
    if (!box) return;
    e.preventDefault();
    try { e.dataTransfer.dropEffect = 'copy'; } catch (err) {}
    if (box !== lastHoverBox) {
      clearHoverBox();
      lastHoverBox = box;
      try { box.style.outline = '2px dashed #10b981'; box.style.outlineOffset = '2px'; } catch (err) {}
    }
    if (hoverTimer) clearTimeout(hoverTimer);
    hoverTimer = setTimeout(clearHoverBox, 700);
  }, false);

  document.addEventListener('dragleave', function(e) {
    if (!e.relatedTarget || e.relatedTarget === document.documentElement) clearHoverBox();
  }, false);

  document.addEventListener('dragend', clearHoverBox, true);
  document.addEventListener('mousedown', clearHoverBox, true);
  document.addEventListener('mousemove', function() { if (lastHoverBox) clearHoverBox(); }, true);

  function decodeHtmlAmp(s) {
    return (s || '').replace(/&amp;/gi, '&').replace(/&#38;/g, '&').replace(/&#x26;/gi, '&').replace(/&quot;/gi, '""').replace(/&#39;/g, ""'"").trim();
  }
  function isHttpOrDataOrBlobImg(u) {
    if (!u) return false;
    var l = u.toLowerCase();
    return l.indexOf('http://') === 0 || l.indexOf('https://') === 0 || l.indexOf('data:image/') === 0 || l.indexOf('blob:') === 0;
  }
  function extractDraggedImgUrl(dt) {
    if (!dt) return '';
    var txtPlain = '';
    try { txtPlain = (dt.getData('text/plain') || dt.getData('Text') || '').trim(); } catch (e0) {}
    if (txtPlain.indexOf('JARVIS_VIDEO_DROP:') === 0) return '';
    if (txtPlain.indexOf('JARVIS_IMG_DROP:') === 0) return txtPlain;

    var html = '';
    try { html = dt.getData('text/html') || ''; } catch (e1) {}
    if (html) {
      try {
        var doc = new DOMParser().parseFromString(html, 'text/html');
        var imgEl = doc ? doc.querySelector('img[src]') : null;
        if (imgEl) {
          var src = decodeHtmlAmp(imgEl.getAttribute('src') || '');
          if (isHttpOrDataOrBlobImg(src)) return src;
        }
      } catch (e2) {}
      var m = html.match(/<img[^>]+src\s*=\s*(['""])([^'""]+)\1/i);
      if (m && m[2]) {
        var raw = decodeHtmlAmp(m[2]);
        if (isHttpOrDataOrBlobImg(raw)) return raw;
      }
    }

    if (txtPlain.indexOf('data:image/') === 0 || txtPlain.indexOf('blob:') === 0) return txtPlain;

    var uriList = '';
    try { uriList = (dt.getData('text/uri-list') || dt.getData('URL') || '').trim(); } catch (e3) {}
    if (uriList) {
      var lines = uriList.split(/[\r\n]+/);
      for (var i = 0; i < lines.length; i++) {
        var line = (lines[i] || '').trim();
        if (!line || line.charAt(0) === '#') continue;
        if (isHttpOrDataOrBlobImg(line)) return line;
      }
    }

    if (txtPlain.indexOf('http://') === 0 || txtPlain.indexOf('https://') === 0) {
      var firstLine = txtPlain.split(/[\r\n]+/)[0].trim();
      if (firstLine.indexOf(' ') < 0) return firstLine;
    }
    return '';
  }
  function dataUrlToFileObj(dataUrl) {
    var commaIdx = dataUrl.indexOf(',');
    if (commaIdx <= 0) return null;
    var header = dataUrl.substring(0, commaIdx).toLowerCase();
    var mime = 'image/png', ext = '.png';
    if (header.indexOf('jpeg') >= 0 || header.indexOf('jpg') >= 0) { mime = 'image/jpeg'; ext = '.jpg'; }
    else if (header.indexOf('webp') >= 0) { mime = 'image/webp'; ext = '.webp'; }
    else if (header.indexOf('gif') >= 0) { mime = 'image/gif'; ext = '.gif'; }
    var bin = atob(dataUrl.substring(commaIdx + 1));
    var u8 = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) u8[i] = bin.charCodeAt(i);
    return new File([u8], 'jarvis_drop_' + Date.now() + ext, { type: mime });
  }

  document.addEventListener('drop', function(e) {
    clearHoverBox();
    if (e.defaultPrevented) return;
    if (hasTransferFiles(e)) {
      var files = e.dataTransfer ? e.dataTransfer.files : null;
      if (!files || files.length === 0) return;

      var wantJson = filesHaveJson(files);
      var inp = findNearestFileInput(e.target, e.clientX || 0, e.clientY || 0, wantJson);
      if (inp) {
        e.preventDefault();
        e.stopPropagation();
        try {
          var dt = new DataTransfer();
          var limit = inp.multiple ? files.length : 1;
          for (var i = 0; i < limit; i++) dt.items.add(files[i]);
          try { inp.value = ''; } catch (e1) {}
          inp.files = dt.files;
          inp.dispatchEvent(new Event('input', { bubbles: true }));
          inp.dispatchEvent(new Event('change', { bubbles: true }));
          return;
        } catch (err) {}
      }

      // Dynamic input fallback (e.g. React onClick creating <input type='file'> dynamically)
      var clickable = e.target && e.target.closest ? e.target.closest('label, button, [role=""button""], div') : e.target;
      if (clickable && typeof clickable.click === 'function') {
        var txt = (clickable.innerText || '').toLowerCase();
        var looksLikeUpload = txt.indexOf('foto') >= 0 || txt.indexOf('upload') >= 0 || txt.indexOf('referensi') >= 0 || txt.indexOf('gambar') >= 0 || txt.indexOf('image') >= 0 || txt.indexOf('pilih') >= 0;
        if (looksLikeUpload) {
          e.preventDefault();
          e.stopPropagation();
          window.__jarvisPendingDropFiles = files;
          setTimeout(function() { window.__jarvisPendingDropFiles = null; }, 500);
          try { clickable.click(); } catch (err2) {}
        }
      }
      return;
    }

    if (isEditableInputTarget(e.target)) return;
    var hoverBox = findUploadHoverBox(e.target);
    if (!hoverBox && !isMatchingFileInput(e.target, false)) return;
    var imgUrl = extractDraggedImgUrl(e.dataTransfer);
    if (!imgUrl) return;
    var imgInp = findNearestFileInput(e.target, e.clientX || 0, e.clientY || 0, false);
    if (!imgInp || isAncestorHidden(imgInp)) return;

    e.preventDefault();
    e.stopPropagation();
    if (imgUrl.indexOf('data:image/') === 0) {
      try {
        var fObj = dataUrlToFileObj(imgUrl);
        if (fObj) {
          var dt2 = new DataTransfer();
          dt2.items.add(fObj);
          try { imgInp.value = ''; } catch (e2) {}
          imgInp.files = dt2.files;
          imgInp.dispatchEvent(new Event('input', { bubbles: true }));
          imgInp.dispatchEvent(new Event('change', { bubbles: true }));
        }
      } catch (err2) {}
      return;
    }

    var dropId = 'jdrop_' + Date.now() + '_' + Math.floor(Math.random() * 100000);
    imgInp.setAttribute('data-jarvis-drop-id', dropId);
    if (window.chrome && window.chrome.webview) {
      try {
        window.chrome.webview.postMessage(JSON.stringify({
          action: 'jarvis_drop_web_img_to_input',
          url: imgUrl,
          dropId: dropId
        }));
      } catch (err3) {}
    }
    return;
  }, false);
})();";
        /// <summary>
        /// Runs the whole start-up in a fixed order: state collections, then configuration-driven
        /// selection, window properties, layout and content, and finally timers and the Shown and
        /// FormClosed hooks that start and stop them.
        /// </summary>
        public MainForm()
        {
            // The configuration is loaded first because the profile restore, the title and
            // everything after them read _cfg.
            _cfg = ConfigStore.Load();
            // Every keyed collection is created here, before BuildLayout and the rebuild calls
            // below, so any method reached from them finds non-null, empty maps rather than null
            // references.
            _webViews = new Dictionary<string, WebView2>();
            _envs = new Dictionary<string, CoreWebView2Environment>();
            _appPlusPopups = new List<WebView2>();
            _blobImageCache = new Dictionary<string, string>();
            // Frames are grouped per CoreWebView2 instance, so one entry holds the frames of one
            // browser core.
            _webViewFrames = new Dictionary<CoreWebView2, List<CoreWebView2Frame>>();
            _draggedVideosByToken = new Dictionary<string, PendingDraggedVideo>();
            _ctxVideoByCore = new Dictionary<CoreWebView2, PendingDraggedVideo>();
            _draggedImgsByToken = new Dictionary<string, PendingDraggedImage>();
            _incomingVideoStreams = new Dictionary<string, IncomingVideoStream>();

            // The last active account and its site come back at start.
            _activeProfileId = _cfg.ActiveProfileId;
            // Walks every site and picks the one whose profile list contains the saved active
            // profile id. The loop has no break, so when several sites hold that id, the last one
            // wins. When none does, _activeSiteId stays null. A null saved id matches only a
            // profile whose Id is also null.
            foreach (var site in _cfg.Sites)
            {
                if (site.Profiles.Exists(p => p.Id == _activeProfileId)) _activeSiteId = site.Id;
            }

            // A null BrandName falls back to the fixed default text, while an empty one is kept as
            // it is. The version from ConfigStore.CurrentAppVersion is always appended after " v",
            // so a null brand gives "Jarvis AI Studio v" followed by that version.
            Text = (_cfg.BrandName ?? "Jarvis AI Studio") + " v" + ConfigStore.CurrentAppVersion;
            // Default client size on first show is 1366 by 820 pixels, and the next line sets a
            // floor of 900 by 600 that the user cannot resize below.
            Size = new System.Drawing.Size(1366, 820);
            MinimumSize = new System.Drawing.Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.BgWindow;
            // The icon is optional: it is read only when the file sits in the application base
            // directory, and any failure to load it, such as an invalid icon file, is swallowed so
            // the window still opens with the default icon.
            try
            {
                string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galvetro.ico");
                if (File.Exists(iconPath)) Icon = new System.Drawing.Icon(iconPath);
            }
            catch { }
            // Reading Form.Handle forces the native window to be created at this point, so the
            // title-bar call gets a real window handle even though the form has not been shown
            // yet.
            UiTheme.EnableDarkTitleBar(Handle);

            // BuildLayout must run before the ToastNotifier line, because the notifier is given
            // _viewportHost and no earlier step in this constructor can assign that field. The
            // sidebar, account strip, user badge and configuration watcher are set up only after
            // the layout exists.
            BuildLayout();
            _toastNotifier = new ToastNotifier(_viewportHost);
            RebuildSidebarList();
            RebuildAccountStrip();
            UpdateUserBadgeFromConfig();
            SetupConfigWatcher();
            // Every resize of the form re-runs the responsive chrome layout, so the panel
            // arrangement follows the window size continuously and not only at start-up.
            Resize += (s, e) => ApplyResponsiveChromeLayout();

            // The access check ticks every 60,000 ms (one minute). WinForms timers raise Tick on
            // the UI thread, so the handler can touch controls directly.
            _licenseExpiryTimer = new System.Windows.Forms.Timer { Interval = 60 * 1000 };
            _licenseExpiryTimer.Tick += (s, e) => CheckLiveAccessValidity();
            // Catalog sync runs every 600,000 ms (ten minutes). The async Tick handler returns at
            // its first await, so the timer does not wait for a sync to finish, and a slow sync
            // can still be running when the next tick fires.
            _catalogSyncTimer = new System.Windows.Forms.Timer { Interval = 10 * 60 * 1000 };
            _catalogSyncTimer.Tick += async (s, e) => await SyncCloudflareCatalogAsync(true);
            // Detection runs every 45,000 ms. As with the catalog timer, the tick does not wait
            // for the awaited call, so runs can overlap when one takes longer than the interval.
            _flowSyncTimer = new System.Windows.Forms.Timer { Interval = 45 * 1000 };
            _flowSyncTimer.Tick += async (s, e) => await RunDetectCurrentAsync();
            // The live check runs every 120,000 ms (two minutes) and is also called once directly
            // from the Shown handler.
            _tikTokLiveTimer = new System.Windows.Forms.Timer { Interval = 2 * 60 * 1000 };
            _tikTokLiveTimer.Tick += async (s, e) => await CheckTikTokLiveAsync();
            // A 120 ms timer, about eight ticks a second, that only repaints the TikTok card.
            // Neither this constructor nor the Shown handler starts it, unlike the other four
            // timers.
            _tikTokPulseTimer = new System.Windows.Forms.Timer { Interval = 120 };
            _tikTokPulseTimer.Tick += (s, e) => _tikTokCard.Invalidate();

            // Timers are started when the form is first shown rather than in the constructor, so
            // no tick can fire before the window and its layout exist. The initial workspace opens
            // first. The catalog sync and live check then run once immediately instead of waiting
            // a full interval, one after the other, because each is awaited.
            Shown += async (s, e) =>
            {
                _licenseExpiryTimer.Start();
                _catalogSyncTimer.Start();
                _flowSyncTimer.Start();
                _tikTokLiveTimer.Start();
                await OpenInitialWorkspaceAsync();
                await SyncCloudflareCatalogAsync(true);
                await CheckTikTokLiveAsync();
            };
            // On close, each timer is stopped. The null check covers the debounce timer, which is
            // not created in this constructor. Turning off EnableRaisingEvents stops the
            // configuration watcher from raising change events once the form is gone.
            FormClosed += (s, e) =>
            {
                foreach (var t in new[] { _licenseExpiryTimer, _catalogSyncTimer, _flowSyncTimer, _tikTokLiveTimer, _tikTokPulseTimer, _cfgDebounceTimer }) if (t != null) t.Stop();
                if (_cfgWatcher != null) _cfgWatcher.EnableRaisingEvents = false;
            };
        }

        /// <summary>
        /// Configuration loaded at start-up and read throughout the form, for the brand name,
        /// version title, sites, profiles and active profile id.
        /// </summary>
        private AppConfig _cfg;
        private Panel _topBar;
        private Panel _sidebarContainer;
        private Panel _sidebarScroll;
        private Panel _centerColumn;
        private Panel _accountStripBar;
        private FlowLayoutPanel _accountPillsFlow;
        private TextBox _txtSearchAccount;
        private RoundedButton _btnCollapseStrip;
        private Panel _appPlusRunnerBar;
        private ComboBox _cmbAppPlusSession;
        private Label _lblAppPlusInfo;
        /// <summary>
        /// Host panel of the main browsing area; it is also handed to ToastNotifier in the
        /// constructor, which is why the layout must be built first.
        /// </summary>
        private Panel _viewportHost;
        private Panel _rightTabStrip;
        private Panel _rightDrawer;
        private string _activeAppPlusTitle;
        private string _activeAppPlusInitialUrl;
        private string _activeAppPlusSessionId;
        private string _activeRunnerSource;
        private RoundedButton _btnAppPlusRunnerBack;
        private string _pendingTutorialId;
        private string _pendingPromptId = "";
        private bool _updatingAppSessionCombo;
        private Label _lblUserEmail;
        private Label _lblUserPlan;
        private Label _lblUserExpiry;
        /// <summary>
        /// Label named as a status overlay; it is a field shared across the form rather than
        /// created per call.
        /// </summary>
        private Label _lblStatusOverlay;
        private ModernZoomSlider _zoomSlider;
        private RoundedButton _btnPin;
        private FlowLayoutPanel _navFlow;
        private Panel _userPill;
        private Panel _userCard;
        private Panel _acctLeftWrap;
        private Panel _acctSearchBox;
        private RoundedButton _btnAddAkun;
        private RoundedButton _btnTopToggle;
        private ToolTip _topNavTip;
        private RoundedButton _btnTopPrompt;
        private RoundedButton _btnTopAppPlus;
        private RoundedButton _btnTopKelas;
        private RoundedButton _btnTopShop;
        private RoundedButton _btnTopReseller;
        /// <summary>
        /// File watcher over the configuration; the FormClosed handler disables its event raising
        /// so that no change notification arrives after the window closes.
        /// </summary>
        private FileSystemWatcher _cfgWatcher;
        /// <summary>
        /// Debounce timer tied to the configuration watcher; it is not created in the constructor,
        /// so the close handler null-checks it before stopping it.
        /// </summary>
        private System.Windows.Forms.Timer _cfgDebounceTimer;

        /// <summary>
        /// One-minute timer whose every tick calls CheckLiveAccessValidity; it starts on Shown and
        /// stops on FormClosed.
        /// </summary>
        private System.Windows.Forms.Timer _licenseExpiryTimer;
        private bool _showingLockGate;
        /// <summary>
        /// Promo card that the 120 ms pulse timer invalidates on every tick, which forces it to
        /// repaint about eight times a second while that timer runs.
        /// </summary>
        private TikTokPromoCard _tikTokCard;
        private ToolTip _tikTokTooltip;
        private ToolTip _stripNavTip;
        private Panel _wsNoticeBar;
        private Label _wsNoticeLabel;
        private Panel _appUpdateBar;
        private Label _appUpdateLabel;
        private RoundedButton _btnAppUpdateDownload;
        private Label _lblBrandHeader;
        private Label _lblSite;
        private ToastNotifier _toastNotifier;
        private string _pendingUpdateUrl = "";
        private string _dismissedUpdateVersion = "";
        private bool _isDownloadingAppUpdate;
        /// <summary>
        /// Ten-minute timer that calls SyncCloudflareCatalogAsync with true on each tick; the same
        /// call with true is also made once right after the initial workspace opens.
        /// </summary>
        private System.Windows.Forms.Timer _catalogSyncTimer;
        /// <summary>
        /// Boolean flag named after the catalog sync; since the timer tick does not wait for a
        /// running sync, any guard against overlap has to live in state like this.
        /// </summary>
        private bool _isSyncingCloudflareCatalog;
        /// <summary>
        /// Two-minute timer that calls CheckTikTokLiveAsync; the same check also runs once directly
        /// in the Shown handler.
        /// </summary>
        private System.Windows.Forms.Timer _tikTokLiveTimer;
        /// <summary>
        /// Repaint-only timer for the TikTok card at 120 ms; it is stopped on close but is not
        /// started by the constructor or the Shown handler.
        /// </summary>
        private System.Windows.Forms.Timer _tikTokPulseTimer;
        private bool _isCheckingTikTokLive;
        private bool _tikTokSimulateLive;
        private VerticalTabButton _tabAvatar;
        private VerticalTabButton _tabAiStudio;
        private VerticalTabButton _tabTools;
        private VerticalTabButton _tabProject;
        private VerticalTabButton _tabScene;
        private RoundedButton _btnCloseDrawer;
        private WebView2 _drawerWebView;
        private bool _drawerReady;
        private bool _drawerInitializing;
        private string _activeDrawerTab;
        private string _pendingAvatarImageUrl;
        private string _pendingAvatarSourceHint;
        private string _pendingAvatarFileName;
        private string _pendingProjectJson;
        private string _pendingProjectFileName;
        private string _pendingTemplateJson;
        private System.Windows.Forms.Timer _projectInjectTimer;
        private int _projectInjectAttempts;
        /// <summary>
        /// Popup WebView2 list, created empty in the constructor.
        /// </summary>
        private List<WebView2> _appPlusPopups;
        /// <summary>
        /// String-to-string map created empty in the constructor; keys and values are both plain
        /// strings with no size limit enforced here.
        /// </summary>
        private Dictionary<string, string> _blobImageCache;
        /// <summary>
        /// Maps each CoreWebView2 to the frames grouped under it; entries are per browser core, so
        /// two WebView2 controls never share a frame list.
        /// </summary>
        private Dictionary<CoreWebView2, List<CoreWebView2Frame>> _webViewFrames;
        /// <summary>
        /// Unlike the other collections, this list is created at its declaration and marked
        /// readonly, so the reference can never be replaced, although items can still be added and
        /// removed.
        /// </summary>
        private readonly List<CoreWebView2Frame> _drawerFrames = new List<CoreWebView2Frame>();

        /// <summary>
        /// Video drag state keyed by a string token; it is created empty in the constructor, so
        /// lookups before any drag simply find nothing.
        /// </summary>
        private Dictionary<string, PendingDraggedVideo> _draggedVideosByToken;
        /// <summary>
        /// Video state keyed by CoreWebView2, so each browser core has at most one entry, and a
        /// later assignment for the same core replaces the earlier one.
        /// </summary>
        private Dictionary<CoreWebView2, PendingDraggedVideo> _ctxVideoByCore;
        /// <summary>
        /// Token string that starts null and is not set anywhere in this constructor.
        /// </summary>
        private string _lastDraggedVideoToken;

        /// <summary>
        /// Image drag state keyed by a string token, created empty in the constructor alongside the
        /// video maps.
        /// </summary>
        private Dictionary<string, PendingDraggedImage> _draggedImgsByToken;
        /// <summary>
        /// Core, URL and page URL fields start null and are not set in this constructor.
        /// </summary>
        private CoreWebView2 _lastDraggedImgCore;
        private string _lastDraggedImgUrl;
        private string _lastDraggedImgPageUrl;
        /// <summary>
        /// Map from string to IncomingVideoStream, created empty in the constructor; at most one
        /// stream is held per key.
        /// </summary>
        private Dictionary<string, IncomingVideoStream> _incomingVideoStreams;
        private bool _isAvatarFileDragging;

        /// <summary>
        /// WebView2 controls keyed by string; a key maps to one control, so storing under an
        /// existing key replaces the earlier control in the map.
        /// </summary>
        private Dictionary<string, WebView2> _webViews;
        /// <summary>
        /// CoreWebView2Environment instances keyed by string, created empty in the constructor
        /// beside the WebView2 map.
        /// </summary>
        private Dictionary<string, CoreWebView2Environment> _envs;
        private WebView2 _internalWebView;
        /// <summary>
        /// 45-second timer that calls RunDetectCurrentAsync; it starts on Shown and stops on
        /// FormClosed.
        /// </summary>
        private System.Windows.Forms.Timer _flowSyncTimer;
        private bool _isDetectingFlow;
        /// <summary>
        /// Set in the constructor to the last site whose profiles contain the saved active profile
        /// id, and left null when no site contains it.
        /// </summary>
        private string _activeSiteId;
        /// <summary>
        /// Restored from the configuration's ActiveProfileId at start-up, before the site loop that
        /// depends on it.
        /// </summary>
        private string _activeProfileId;
        private string _accountSearchQuery;
        private bool _accountStripCollapsed;

        private bool _showingInternalPage;

        /// <summary>
        /// Starts true, while the two flags that follow start false by C# default, so the sidebar
        /// begins shown and not auto-collapsed.
        /// </summary>
        private bool _sidebarVisible = true;
        private bool _autoSidebarCollapsed;
        private bool _manualSidebarInCompact;
        private bool _isAutoAdjustingChrome;
        /// <summary>
        /// Section flags that all start true, so every group begins expanded.
        /// </summary>
        private bool _workspaceExpanded = true;
        private bool _sosmedExpanded = true;
        private bool _risetExpanded = true;
    }
}
