# Debian's ffmpeg (libavcodec 59) for the video decoder tests: makes two one-frame clips, HEVC 4:4:4
# at 318x238 (coded larger, cut by its conformance window)
# and H.264 4:2:0, without reordering as the Mac's stream has none. Exports TM_TEST_FFMPEG_LIBS (the
# folder holding libavcodec.so.N and its siblings), TM_TEST_HEVC_CLIP and TM_TEST_H264_CLIP (Annex B).
need_packages ffmpeg
clip_dir="$TM_TEST_RUN/ffmpeg"
mkdir -p "$clip_dir"
export TM_TEST_FFMPEG_LIBS TM_TEST_HEVC_CLIP="$clip_dir/frame.hevc" TM_TEST_H264_CLIP="$clip_dir/frame.h264"
TM_TEST_FFMPEG_LIBS=$(dirname "$(ls /usr/lib/*-linux-gnu/libavcodec.so.[0-9]* | head -1)")
ffmpeg -v error -y -f lavfi -i testsrc=size=318x238:rate=1 -frames:v 1 -pix_fmt yuv444p \
  -c:v libx265 -x265-params bframes=0:log-level=error -f hevc "$TM_TEST_HEVC_CLIP"
ffmpeg -v error -y -f lavfi -i testsrc=size=320x240:rate=1 -frames:v 1 -pix_fmt yuv420p \
  -c:v libx264 -tune zerolatency -f h264 "$TM_TEST_H264_CLIP"
