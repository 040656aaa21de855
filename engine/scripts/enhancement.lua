-- Picture enhancement ("画質改善"). The player sends its EnhancementSettings as JSON with
-- `script-message-to enhancement configure <json>`; this script turns the chosen settings into
-- mpv's own video filters (all labelled @valviria-enh-...) and options, and reports what it did in
-- user-data/valviria-quality (text, and capabilities: a reason per setting that cannot be used).
-- Filters with other labels, such as the upscaling filter @valviria-vsr, are left where they are.
local mp = require "mp"
local msg = require "mp.msg"
local utils = require "mp.utils"

local prefix = "valviria-enh-"
local last = nil           -- the last settings received, applied again when the video changes
local saved = {}           -- option name -> value it had before this script changed it
local fallback = nil       -- interpolation settings stopped by AutoFallback
local drops, overloads = nil, 0

local function num(x) return string.format("%.3f", x) end
local function int(x) return string.format("%d", tonumber(x) or 0) end

local function hdr()
    local trc = mp.get_property("video-params/gamma", "")
    return trc == "pq" or trc == "hlg"
end

-- The filters of the processed picture, in order: {title, lavfi graph}.
local function picture(s, off)
    local list = {}
    local function add(key, title, graph) if s[key] and not off[key] then list[#list + 1] = {title, graph} end end
    local function st(key) return (tonumber(s[key]) or 0) / 100 end
    add("Deblock", "Deblocking " .. int(s.DeblockStrength), string.format("deblock=filter=weak:block=8:alpha=%s:beta=%s:gamma=%s:delta=%s",
        num(0.2 * st("DeblockStrength")), num(0.1 * st("DeblockStrength")), num(0.1 * st("DeblockStrength")), num(0.1 * st("DeblockStrength"))))
    add("Spatial", "Spatial Denoise " .. int(s.SpatialStrength), string.format("hqdn3d=luma_spatial=%s:chroma_spatial=%s:luma_tmp=0:chroma_tmp=0",
        num(8 * st("SpatialStrength")), num(6 * st("SpatialStrength"))))
    add("Temporal", "Temporal Denoise " .. int(s.TemporalStrength), string.format("hqdn3d=luma_spatial=0:chroma_spatial=0:luma_tmp=%s:chroma_tmp=%s",
        num(10 * st("TemporalStrength")), num(7.5 * st("TemporalStrength"))))
    local thr = num(0.003 + 0.047 * st("DebandThreshold"))
    local deband = string.format("deband=1thr=%s:2thr=%s:3thr=%s:range=%d:blur=1", thr, thr, thr, math.floor(4 + 28 * st("DebandStrength")))
    local grain = math.floor((tonumber(s.Dither) or 0) / 10 + 0.5)
    if grain > 0 then deband = deband .. string.format(",noise=alls=%d:allf=t", grain) end
    add("Deband", string.format("Debanding %d（しきい値 %d, ディザ %d）", s.DebandStrength, s.DebandThreshold, s.Dither), deband)
    add("Dehalo", "Dehalo " .. int(s.DehaloStrength), string.format("smartblur=luma_radius=1.5:luma_strength=%s:luma_threshold=-8", num(st("DehaloStrength"))))
    add("Deblur", "Deblur " .. int(s.DeblurStrength), string.format("unsharp=luma_msize_x=7:luma_msize_y=7:luma_amount=%s", num(2 * st("DeblurStrength"))))
    add("Sharpen", "Sharpen " .. int(s.SharpenStrength), string.format("cas=strength=%s", num(st("SharpenStrength"))))
    if s.Color and not off.Color then
        if s.Brightness ~= 0 or s.Contrast ~= 0 or s.Saturation ~= 0 or s.Gamma ~= 0 then
            list[#list + 1] = {string.format("色調整（明るさ %d, コントラスト %d, 彩度 %d, ガンマ %d）", s.Brightness, s.Contrast, s.Saturation, s.Gamma),
                string.format("eq=brightness=%s:contrast=%s:saturation=%s:gamma=%s", num(0.25 * st("Brightness")),
                    num(1 + st("Contrast")), num(1 + st("Saturation")), num(2 ^ st("Gamma")))}
        end
        if s.Temperature ~= 0 then
            local t = st("Temperature")
            list[#list + 1] = {"色温度 " .. int(s.Temperature), string.format("colortemperature=temperature=%d", math.floor(6500 - t * (t > 0 and 3500 or 6500)))}
        end
    end
    return list
end

local function set_option(name, value, options)
    if saved[name] == nil then saved[name] = mp.get_property(name) end
    options[name] = value
end

local function apply(s)
    local caps = {Spatial = "", Temporal = "", Deblock = "", Deband = "", Sharpen = "", Deblur = "", Dehalo = "",
        Color = "", ToneMap = "", Chroma = "", Deinterlace = "", Interpolate = "", Split = "",
        Ai = "学習済み重み（Anime4K）がこの再生エンジンに同梱されていないため使用できません。"}
    local off = {}
    if hdr() then caps.Color = "HDR入力では色調整を行いません。"; off.Color = true end
    local ours, options, notes = {}, {}, {}
    local function filter(name, title, params) ours[#ours + 1] = {name = name, label = prefix .. title, params = params} end
    if s.Enabled then
        if s.Deinterlace then
            local all = (tonumber(s.DeinterlaceMode) or 0) == 1
            if mp.get_property("hwdec-current", "no") == "d3d11va" then
                filter("d3d11vpp", "deint", {deint = "yes", ["interlaced-only"] = all and "no" or "yes"})
                notes[#notes + 1] = "Deinterlace: D3D11（" .. (all and "全フレーム" or "フラグ付きフレーム") .. "）"
            elseif s.CpuDeinterlaceFallback then
                filter("lavfi", "deint", {graph = "bwdif=deint=" .. (all and "all" or "interlaced")})
                notes[#notes + 1] = "Deinterlace: CPU bwdif（" .. (all and "全フレーム" or "フラグ付きフレーム") .. "）"
            else
                caps.Deinterlace = "D3D11の解除はD3D11ハードウェアデコード中だけ使えます。CPU解除へのフォールバックを許可してください。"
            end
        end
        local list = picture(s, off)
        if #list > 0 then
            local chain = {}
            for i, item in ipairs(list) do chain[i] = item[2]; notes[#notes + 1] = item[1] end
            local graph = table.concat(chain, ",")
            if s.Split then
                -- The left SplitPosition percent of the frame is the unprocessed picture.
                graph = string.format("split[a][b];[b]%s[p];[a]crop=w=trunc(iw*%d/200)*2:h=ih:x=0:y=0[l];[p][l]overlay=x=0:y=0",
                    graph, s.SplitPosition)
                notes[#notes + 1] = string.format("左右比較: 左 %d%% が元映像", s.SplitPosition)
            end
            filter("lavfi", "picture", {graph = graph})
        end
        if s.ToneMap then
            if hdr() then
                set_option("target-peak", int(s.SdrPeak), options)
                set_option("target-prim", "bt.709", options)
                set_option("target-trc", "bt.1886", options)
                notes[#notes + 1] = "HDR → SDR トーンマッピング（ピーク " .. int(s.SdrPeak) .. " nit）"
            else
                notes[#notes + 1] = "HDR → SDR: SDR入力のため要求していません"
            end
        end
        if s.Chroma then
            set_option("cscale", "ewa_lanczos", options)
            set_option("cscale-antiring", num(s.ChromaStrength / 100), options)
            notes[#notes + 1] = "Chroma Upsampling: ewa_lanczos（リンギング抑制 " .. int(s.ChromaStrength) .. "）"
        end
        local interp = string.format("%d/%d", s.InterpolationMode, s.InterpolationFps)
        if not s.Interpolate or fallback ~= interp then fallback = nil end
        if s.Interpolate and fallback then
            notes[#notes + 1] = "Frame Interpolation: 負荷超過のため停止し、通常再生に戻しました"
        elseif s.Interpolate and s.InterpolationMode == 1 then
            filter("lavfi", "interp", {graph = string.format("minterpolate=fps=%d:mi_mode=mci", s.InterpolationFps)})
            notes[#notes + 1] = "Frame Interpolation: CPU動き補償 " .. int(s.InterpolationFps) .. " fps"
        elseif s.Interpolate then
            set_option("interpolation", "yes", options)
            set_option("video-sync", "display-resample", options)
            notes[#notes + 1] = "Frame Interpolation: GPU時間補間（display-resample）"
        end
    end
    -- Options this script no longer wants go back to the value they had before.
    for name, value in pairs(saved) do
        if options[name] == nil then mp.set_property(name, value); saved[name] = nil end
    end
    for name, value in pairs(options) do mp.set_property(name, value) end
    -- Our filters come first, so they work on the decoded picture; the others keep their order.
    local vf, old = {}, {}
    for _, f in ipairs(ours) do vf[#vf + 1] = f end
    for _, f in ipairs(mp.get_property_native("vf") or {}) do
        if (f.label or ""):sub(1, #prefix) == prefix then old[#old + 1] = f
        else vf[#vf + 1] = f end
    end
    local function key(list) local k = {} for i, f in ipairs(list) do k[i] = {f.name, f.label, f.params} end return utils.format_json(k) end
    if key(old) ~= key(ours) then
        local ok, err = mp.set_property_native("vf", vf)
        if not ok then notes[#notes + 1] = "フィルタを設定できませんでした: " .. tostring(err) end
    end
    local report = {capabilities = caps}
    if s.Diagnostics then
        local lines = {"画質改善: " .. (s.Enabled and "ON" or "OFF") .. "（プリセット: " .. tostring(s.Preset) .. "）"}
        for _, n in ipairs(notes) do lines[#lines + 1] = "  " .. n end
        if s.Enabled and #notes == 0 then lines[#lines + 1] = "  処理は選択されていません" end
        for name, reason in pairs(caps) do
            if reason ~= "" and s[name] then lines[#lines + 1] = "使用不可 " .. name .. ": " .. reason end
        end
        lines[#lines + 1] = "vf: " .. mp.get_property("vf", "")
        lines[#lines + 1] = "再生エンジン: " .. mp.get_property("mpv-version", "mpv")
        report.text = table.concat(lines, "\n")
        msg.verbose(report.text)
    end
    -- user-data exists from mpv 0.36; older engines answer "property not found" and go without.
    local ok, err = mp.set_property_native("user-data/valviria-quality", report)
    if not ok then msg.debug("user-data/valviria-quality: " .. tostring(err)) end
end

mp.register_script_message("configure", function(json)
    local s, err = utils.parse_json(json)
    if type(s) ~= "table" then msg.error("configure: " .. tostring(err)); return end
    last = s
    drops, overloads = nil, 0
    apply(s)
end)

-- HDR and the hardware decoder are known only once a video plays, and they decide the colour,
-- tone mapping and deinterlace choices, so the settings are applied again when they change.
local function again() if last then apply(last) end end
mp.observe_property("video-params/gamma", "string", again)
mp.observe_property("hwdec-current", "string", again)

-- AutoFallback: when interpolation keeps dropping frames or lagging behind the audio for three
-- seconds in a row, it stops and playback goes on normally until the interpolation settings change.
mp.add_periodic_timer(1, function()
    local s = last
    if not (s and s.Enabled and s.Interpolate and s.AutoFallback) or fallback then return end
    local now = (mp.get_property_number("frame-drop-count", 0) or 0) + (mp.get_property_number("decoder-frame-drop-count", 0) or 0)
        + (mp.get_property_number("vo-delayed-frame-count", 0) or 0)
    local late = math.abs(mp.get_property_number("avsync", 0) or 0) > 0.3
    if drops and (now - drops >= 2 or late) then overloads = overloads + 1 else overloads = 0 end
    drops = now
    if overloads >= 3 then
        fallback = string.format("%d/%d", s.InterpolationMode, s.InterpolationFps)
        msg.warn("frame interpolation stopped: too many dropped frames")
        apply(s)
    end
end)
